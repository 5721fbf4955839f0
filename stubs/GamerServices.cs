// Stands in for Microsoft.Xna.Framework.GamerServices (XNA sign-in and billing services, not rebuilt): one permanent
// local profile, always unpaid, message boxes written to the console and closed on the next update with the focus button.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Tests")]

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None,
        Error,
        Warning,
        Alert
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game Game) : base(Game)
        {
            UpdateOrder = int.MaxValue;
        }

        public override void Update(GameTime GameTime)
        {
            Guide.Update();
        }
    }

    public static class Guide
    {
        private static TaskCompletionSource<int?> fBox;
        private static AsyncCallback fCallback;
        private static int fFocusButton;
        private static int fOpenedAt;
        private static int fUpdates;

        /// <summary>
        /// SimulateTrialMode is never read in this stub, unlike XNA, where setting it makes
        /// IsTrialMode report true; here IsTrialMode starts true and changes only through its
        /// internal setter.
        /// </summary>
        public static bool SimulateTrialMode { get; set; }
        public static bool IsTrialMode { get; internal set; } = true;
        public static bool IsVisible => fBox != null;

        public static void ShowSignIn(int PaneCount, bool OnlineOnly)
        {
        }

        public static void ShowMarketplace(PlayerIndex Player)
        {
        }

        /// <summary>
        /// Unlike XNA, no box is shown and no user chooses: the box closes on the second
        /// Guide.Update after opening and returns FocusButton.
        /// </summary>
        public static IAsyncResult BeginShowMessageBox(string Title, string Text, IEnumerable<string> Buttons,
            int FocusButton, MessageBoxIcon Icon, AsyncCallback Callback, object State)
        {
            if (IsVisible)
            {
                throw new InvalidOperationException("A message box is already open.");
            }
            Console.WriteLine(Title);
            Console.WriteLine(Text);
            fBox = new TaskCompletionSource<int?>(State);
            fCallback = Callback;
            fFocusButton = FocusButton;
            fOpenedAt = fUpdates;
            return fBox.Task;
        }

        public static int? EndShowMessageBox(IAsyncResult Result)
        {
            return ((Task<int?>)Result).Result;
        }

        internal static void Update()
        {
            if (fBox != null && fOpenedAt < fUpdates)
            {
                TaskCompletionSource<int?> Box = fBox;
                fBox = null;
                Box.SetResult(fFocusButton);
                fCallback?.Invoke(Box.Task);
            }
            fUpdates++;
        }
    }

    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();
    }

    public class SignedInGamer : Gamer
    {
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent => true;
    }

    public class SignedInGamerCollection
    {
        private readonly SignedInGamer fLocalGamer = new SignedInGamer();

        public SignedInGamer this[PlayerIndex Index] => Index == PlayerIndex.One ? fLocalGamer : null;
    }
}
