/*
 * Base item for EncapsulateSimpleList: the list sets ItemIndex and calls Attach on insert. Update
 * runs the optional OnUpdate hook, and Draw does nothing unless a derived class overrides it.
 */
using System;

namespace Quail2D
{
    public class SimpleItem
    {
        public int ItemIndex = 0;
        public virtual void Attach(Object Parent)
        {
        }

        public object CustomData = null;
        public dOnDrawBefore OnDrawBefore = null;
        public dOnDrawAfter OnDrawAfter = null;
        public dOnUpdate OnUpdate = null;

        public virtual void Update()
        {
            if (OnUpdate != null)
                OnUpdate(this);
        }
        public virtual void Draw(cTransform Transform)
        {
        }

        /// <summary>
        /// The hook receives CustomData when it is set, otherwise the item itself.
        /// </summary>
        protected void DrawBefore(cTransform Transform)
        {
            if (OnDrawBefore != null)
                OnDrawBefore(Transform, CustomData != null ? CustomData : this);
        }
        protected void DrawAfter(cTransform Transform)
        {
            if (OnDrawAfter != null)
                OnDrawAfter(Transform, CustomData != null ? CustomData : this);
        }
    }
}
