/*
 * Selects a frame from a sprite sheet's animation sequence, advances it over time, computes the
 * space it covers and draws it. RunAnimation picks a sequence, direction and rate. Update adds
 * scaled elapsed time, then calls IncrementalUpdate repeatedly, each call consuming at most one
 * frame's duration, until no whole frame remains. Bounds and drawing read the frame at the current
 * sequence and frame indices whether or not it is animating. Because this is a struct, every
 * method changes the instance it is called on, so calls must go through the stored field or a ref,
 * not a copy.
 */
using System;
using System.Linq;
using Microsoft.Xna;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Quail2D {
    public struct cSprite {
        public cSpriteSheet SpriteSheet;
        public Effect CustomEffect;
        public cTransform SpriteTransform;
        public bool HorzFlip, VertFlip;
        public Color TintColor;
        /// <summary>
        /// When false, IncrementalUpdate leaves the frame where it is, but drawing and bounds still
        /// use the current frame.
        /// </summary>
        private bool Animating;

        private int AnimationSequenceIndex;
        private int AnimationFrameIndex;
        private bool AnimatingForward;
        private float AnimationRate;
        private float AnimationTimer;
        /// <summary>
        /// While set, RunAnimation returns at once. StopAnimation clears it, and so does the end of
        /// a non-looping sequence.
        /// </summary>
        private bool AnimationSequenceLocked;

        public int AnimationSequence { get { return AnimationSequenceIndex; } }
        public int AnimationFrame { get { return AnimationFrameIndex; } }

        /// <summary>
        /// Leaves the animation state alone, so a fresh sprite shows frame 0 of sequence 0 at rate
        /// 0 until RunAnimation is called.
        /// </summary>
        public void Init( cSpriteSheet SpriteSheet ) {
            this.SpriteSheet = SpriteSheet;
            TintColor = Color.White;
            SpriteTransform = cTransform.Default;
        }

        public void Init( cSpriteSheet SpriteSheet, float OffsetX, float OffsetY ) {
            this.SpriteSheet = SpriteSheet;
            TintColor = Color.White;
            SpriteTransform = cTransform.Default;
            SpriteTransform.Origin.X = OffsetX;
            SpriteTransform.Origin.Y = OffsetY;
        }

        /// <summary>
        /// Starts the given sequence forward at rate 1.
        /// </summary>
        public void Init( cSpriteSheet SpriteSheet, float OffsetX, float OffsetY, int AnimationSequenceIndex ) {
            this.SpriteSheet = SpriteSheet;
            TintColor = Color.White;
            SpriteTransform = cTransform.Default;
            SpriteTransform.Origin.X = OffsetX;
            SpriteTransform.Origin.Y = OffsetY;
            RunAnimation(AnimationSequenceIndex);
        }

        /// <summary>
        /// Resetting to the Zero sentinel first makes ExpandBoundingBox assign the frame's box
        /// instead of merging it.
        /// </summary>
        public void SetBoundingBox( ref BoundingBox2D BoundingBox ) {
            BoundingBox = BoundingBox2D.Zero;
            ExpandBoundingBox(ref BoundingBox);
        }

        public void ExpandBoundingBox( ref BoundingBox2D BoundingBox ) {
            // Computes the current frame's axis-aligned box after flip, scale and rotation about
            // the transform origin, then takes its union with the incoming box.
            cSpriteSection Section = SpriteSheet.SpriteSectionList[SpriteSheet.SpriteAnimationList[AnimationSequenceIndex].AnimationFrameList[AnimationFrameIndex].SpriteSectionIndex];
            float OriginX = Section.Origin.X;
            float OriginY = Section.Origin.Y;
            // A flip mirrors the section origin within its source rect. For example, width 32 with
            // origin X 4 becomes 28.
            if (HorzFlip)
                OriginX = Section.SourceRect.Width - OriginX;
            if (VertFlip)
                OriginY = Section.SourceRect.Height - OriginY;

            // Getting the bounds of a rotated and scaled rectangle with known origin is tricky... it just gets longer as you analyze longer...

            float Width = Section.SourceRect.Width * SpriteTransform.ScaleX;
            float Height = Section.SourceRect.Height * SpriteTransform.ScaleY;

            // Top-left of the scaled rect relative to the pivot.
            float X = -OriginX * SpriteTransform.ScaleX; // X offset
            float Y = -OriginY * SpriteTransform.ScaleY;

            float Rotation = MathHelper.ToRadians(SpriteTransform.Rotation);
            float CosRotation = (float)Math.Cos(Rotation);
            float SinRotation = (float)Math.Sin(Rotation);
            float HalfWidth = Width / 2;
            float HalfHeight = Height / 2;
            // Offset of the rect's centre from the pivot. Rotating this offset gives where the
            // centre lands after rotation.
            float TransX = X + HalfWidth; // Translate X and Y over so that it's centered at origin (for rotation calculation)
            float TransY = Y + HalfHeight;
            float XRot = TransX * CosRotation - TransY * SinRotation;
            float YRot = TransX * SinRotation + TransY * CosRotation;

            float CosRotationABS = Math.Abs(CosRotation);
            float SinRotationABS = Math.Abs(SinRotation);

            // Extent of the rotated rect. At 90 degrees, cos is 0 and sin is 1, so width and
            // height swap. A 20x10 rect at 30 degrees gives 20*0.866+10*0.5=22.32 by
            // 20*0.5+10*0.866=18.66.
            float NewWidth = Width * CosRotationABS + Height * SinRotationABS;
            float NewHeight = Width * SinRotationABS + Height * CosRotationABS;

            // Centres the enlarged box on the rotated centre point.
            X = XRot - NewWidth / 2; // Translate back, and _move it during the rotation_, to give it the bounding box it'll have after being rotated
            Y = YRot - NewHeight / 2;
            Width = NewWidth;
            Height = NewHeight;

            X += SpriteTransform.Origin.X; // Move by origin for the final location
            Y += SpriteTransform.Origin.Y;

            float X2 = X + Width;
            float Y2 = Y + Height;
            // A box equal to Zero counts as empty and is replaced. Any other box grows to contain
            // the new one.
            if (BoundingBox == BoundingBox2D.Zero) {
                BoundingBox = new BoundingBox2D(X, Y, X2, Y2);
                return;
            }

            if (X < BoundingBox.X1)
                BoundingBox.X1 = X;
            if (Y < BoundingBox.Y1)
                BoundingBox.Y1 = Y;
            if (X2 > BoundingBox.X2)
                BoundingBox.X2 = X2;
            if (Y2 > BoundingBox.Y2)
                BoundingBox.Y2 = Y2;
        }

        /// <summary>
        /// Asking for the same sequence while already animating keeps the frame and timer but takes
        /// the new rate and direction. Asking for a new sequence, or asking while stopped, restarts
        /// it. While locked, nothing changes, not even rate or direction.
        /// </summary>
        public void RunAnimation( int AnimationSequenceIndex, float AnimationRate, bool AnimatingForward ) {
            if (AnimationSequenceLocked)
                return;
            int CurrentSequenceIndex = this.AnimationSequenceIndex;
            this.AnimationSequenceIndex = AnimationSequenceIndex;
            this.AnimationRate = AnimationRate;
            this.AnimatingForward = AnimatingForward;
            // ResetAnimation runs after AnimatingForward is set, so the start frame follows the
            // new direction.
            if (!Animating || AnimationSequenceIndex != CurrentSequenceIndex)
                ResetAnimation();
            Animating = true;
        }

        public void RunAnimation( int AnimationSequenceIndex, float AnimationRate ) {
            RunAnimation(AnimationSequenceIndex, AnimationRate, true);
        }

        public void RunAnimation( int AnimationSequenceIndex, bool AnimatingForward ) {
            RunAnimation(AnimationSequenceIndex, 1, AnimatingForward);
        }

        public void RunAnimation( int AnimationSequenceIndex ) {
            RunAnimation(AnimationSequenceIndex, 1, true);
        }

        /// <summary>
        /// Animation will not change until StopAnimation is called, even if explicit calls to RunAnimation are made.
        /// </summary>
        public void LockAnimationSequence() {
            AnimationSequenceLocked = true;
        }

        public void StopAnimation() {
            Animating = false;
            AnimationSequenceLocked = false;
        }

        public void ResetAnimation() {
            // Forward starts at the first frame and backward at the last. The timer is cleared so
            // no leftover time skips frames.
            AnimationFrameIndex = AnimatingForward ? 0 : SpriteSheet.SpriteAnimationList[AnimationSequenceIndex].AnimationFrameList.Count - 1;
            AnimationTimer = 0;
        }

        public bool IsAnimating() {
            return Animating;
        }

        /// <summary>
        /// Time uses the same units as frame Duration, and AnimationTimer is left unchanged. A
        /// non-looping sequence past its total snaps to its final frame for the current direction.
        /// Otherwise the time is wrapped and frames are walked until it is used up. For durations
        /// 0.1, 0.2 and 0.3 forward, Time 0.25 gives 0.15 after frame 0 and -0.05 after frame 1, so
        /// it stops on frame 1. A time exactly on a boundary such as 0.1 stays on frame 0.
        /// </summary>
        public void ForceAnimationTime( float Time ) {
            if (!Animating)
                return;
            cSpriteAnimationSequence SpriteAnimationSequence = SpriteSheet.SpriteAnimationList[AnimationSequenceIndex];
            float TotalTime = SpriteAnimationSequence.GetTotalTime();
            if (!SpriteAnimationSequence.Loop && Time >= TotalTime) {
                AnimationFrameIndex = AnimatingForward ? SpriteSheet.SpriteAnimationList[AnimationSequenceIndex].AnimationFrameList.Count - 1 : 0;
                return;
            }

            Time %= TotalTime;
            AnimationFrameIndex = AnimatingForward ? 0 : SpriteAnimationSequence.AnimationFrameList.Count - 1;
            while (Time > 0 && AnimationFrameIndex >= 0 && AnimationFrameIndex < SpriteAnimationSequence.AnimationFrameList.Count) {
                Time -= SpriteAnimationSequence.AnimationFrameList[AnimationFrameIndex].Duration;
                if (Time > 0)
                    AnimationFrameIndex += AnimatingForward ? 1 : -1;
            }
        }

        /// <summary>
        /// Ignored when not animating. The index is not checked against the sequence's frame count.
        /// </summary>
        public void ForceAnimationFrame( int FrameIndex ) {
            if (!Animating)
                return;
            AnimationFrameIndex = FrameIndex;
        }

        public Vector2 GetFrameOrigin() {
            return SpriteSheet.SpriteSectionList[SpriteSheet.SpriteAnimationList[AnimationSequenceIndex].AnimationFrameList[AnimationFrameIndex].SpriteSectionIndex].Origin;
        }

        /// <summary>
        /// The rate scales elapsed time: 2 plays at double speed and 0 freezes the frame.
        /// </summary>
        public cSpriteUpdateResult IncrementalUpdateInit() {
            AnimationTimer += Core.TimeElapsed * AnimationRate;
            return new cSpriteUpdateResult();
        }

        /// <summary>
        /// AnimationSequenceEnded is reset on every call, so it is true only for the step that
        /// finished a non-looping sequence. Update ignores it, but a caller driving these steps
        /// itself can react to it.
        /// </summary>
        public void IncrementalUpdate( ref cSpriteUpdateResult Result ) {
            Result.AnimationSequenceEnded = false;
            if (!Animating) {
                Result.Done = true;
                return;
            }
            cSpriteAnimationSequence AnimationSequence = SpriteSheet.SpriteAnimationList[AnimationSequenceIndex];
            float FrameTime = AnimationSequence.AnimationFrameList[AnimationFrameIndex].Duration;
            if (AnimationTimer < FrameTime) {
                Result.Done = true;
                return;
            }

            // The overshoot carries over. With 0.1-second frames and a timer of 0.25, two steps
            // advance two frames and leave 0.05, and the third step reports Done.
            AnimationTimer -= FrameTime;
            AnimationFrameIndex += AnimatingForward ? 1 : -1;
            if (AnimationFrameIndex >= AnimationSequence.AnimationFrameList.Count) {
                if (AnimationSequence.Loop)
                    AnimationFrameIndex = 0;
                else {
                    // A non-looping sequence holds its last frame, stops and unlocks, so the next
                    // step reports Done at once.
                    AnimationFrameIndex = AnimationSequence.AnimationFrameList.Count - 1;
                    AnimationTimer = 0;
                    Animating = false;
                    AnimationSequenceLocked = false;
                    Result.AnimationSequenceEnded = true;
                }
            } else if (AnimationFrameIndex < 0) {
                if (AnimationSequence.Loop)
                    AnimationFrameIndex = AnimationSequence.AnimationFrameList.Count - 1;
                else {
                    AnimationFrameIndex = 0;
                    AnimationTimer = 0;
                    Animating = false;
                    AnimationSequenceLocked = false;
                    Result.AnimationSequenceEnded = true;
                }
            }
        }

        public void Update() {
            // Applies this frame's elapsed time, then keeps stepping until the timer is less than
            // the current frame's duration or the animation has stopped.
            cSpriteUpdateResult Result = IncrementalUpdateInit();
            do {
                IncrementalUpdate(ref Result);
            } while (!Result.Done);
        }

        public void Draw() {
            // Draw() needs to take the origin into account, because SpriteTransform might have RenderTargetSpace == false,
            // however, RenderInLayerSpace, which cRenderInfo uses, has a direct effect on where specified locations
            // are translated to... so we negate the origin if we're drawing in local space
            Vector2? Location = Display.LocalLocation;
            // The saved value is restored after drawing. If no local location was set, nothing is
            // changed and nothing needs restoring.
            if (Display.LocalLocation != null)
                Display.LocalLocation = Display.LocalLocation + SpriteTransform.Origin;
            cSpriteSection SpriteSection = SpriteSheet.SpriteSectionList[SpriteSheet.SpriteAnimationList[AnimationSequenceIndex].AnimationFrameList[AnimationFrameIndex].SpriteSectionIndex];
            // Works on a copy, so adjusting the origin for this draw never changes
            // SpriteTransform.
            cTransform Transform = SpriteTransform;
            // With a local location, the position already includes the transform origin, so only
            // the negated section origin is used. Otherwise the section origin is subtracted from
            // the transform origin.
            if (Location.HasValue)
                Transform.Origin = -SpriteSection.Origin;
            else
                Transform.Origin -= SpriteSection.Origin;
            Display.DrawQuad(Transform, HorzFlip, VertFlip, TintColor, SpriteSheet.SheetTexture, SpriteSection.SourceRect, CustomEffect);
            if (Location.HasValue)
                Display.LocalLocation = Location;
        }
    }
}
