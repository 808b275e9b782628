// StartedGame: the real program, started once for the tests of this process that need it running (the collection
// "Started game"): as Program.Main starts it with -forcewindowed, frame by frame, up to its main menu. The game's
// singletons are made once per process, and disposing a game shuts MonoGame's sound down, so they share one.
// The tests drive it with the input it reads: key presses go into SDL's event queue, as the window system's would,
// the mouse pointer is placed through MonoGame, and mouse buttons are pressed on the X display (SDL reads them
// from the pointer's state there).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using EuphoriaGame;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Euphoria.Tests
{
    public class StartedGame : IDisposable
    {
        public const string ourCollection = "Started game";
        public Game1 myGame;
        public bool myHasPlayedIntro;
        Action myReadEvents;

        /// <summary>
        /// SDL_PushEvent copies the event it is given, so the byte array only has to live for the
        /// call.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")]
        static extern int SDL_PushEvent(byte[] aEvent);

        [DllImport("libX11.so.6")]
        static extern IntPtr XOpenDisplay(IntPtr aName);

        [DllImport("libX11.so.6")]
        static extern int XFlush(IntPtr aDisplay);

        /// <summary>
        /// XTest makes the X server itself report the button change, so SDL reads it as it would a
        /// real click.
        /// </summary>
        [DllImport("libXtst.so.6")]
        static extern int XTestFakeButtonEvent(IntPtr aDisplay, uint aButton, bool aIsPress, ulong aDelay);

        IntPtr myDisplay;

        public static string TopMode()
        {
            // Null when no mode is on the stack, so the failure texts in Until can still print it.
            return Root.Instance.myModeStack.Count == 0 ? null : Root.Instance.myModeStack.Peek().GetType().Name;
        }

        // The level being played, its player, the player's avatar's place, and the game's frame.
        public static LevelMode Level
        {
            // First throws InvalidOperationException when no LevelMode is on the stack, e.g. from
            // the main menu.
            get { return Root.Instance.myModeStack.OfType<LevelMode>().First(); }
        }

        public static InGamePlayer Player
        {
            get { return Level.myCurrentInGamePlayer; }
        }

        public static Vector3 Position
        {
            get { return Player.myPlayerAvatar.myPosition; }
        }

        public static int Frame
        {
            get { return Common.Root.Instance.myCurrentFrame; }
        }

        public StartedGame()
        {
            // Set before Game1 is made, as Program.Main sets it for its start option.
            typeof(Game1).Assembly.GetType("Euphoria.Program").GetField("ForceFullScreen").SetValue(null, true);
            myGame = new Game1();
            // Game.RunOneFrame does not read the window system's events as Game.Run's loop does: each frame reads
            // them first through the platform's own event loop.
            object lPlatform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(myGame);
            // SdlRunLoop is a non-public method of MonoGame's SDL platform, so this binds only on
            // that backend and breaks if it is renamed.
            myReadEvents = (Action)Delegate.CreateDelegate(typeof(Action), lPlatform, "SdlRunLoop");
            Until(() =>
            {
                // The |= keeps the flag once VideoMode has been seen, since the video has left the
                // stack by the time the menu is on top.
                myHasPlayedIntro |= TopMode() == nameof(VideoMode);
                return TopMode() == "MainMenuMode";
            }, "main menu", 90);
            Frames(1);
        }

        public void Frames(int aCount)
        {
            for (int i = 0; i < aCount; ++i)
            {
                // Events are read before each frame, so a key pushed by Key or a button faked on
                // the X display is in that frame's input.
                myReadEvents();
                myGame.RunOneFrame();
            }
        }

        // Runs frames until aCondition holds; fails after aSeconds.
        public void Until(Func<bool> aCondition, string aWhat, double aSeconds = 60)
        {
            Stopwatch lClock = Stopwatch.StartNew();
            while (!aCondition())
            {
                // The condition is tested before the clock, so a condition met by the frame run at
                // the deadline still passes.
                Assert.True(lClock.Elapsed < TimeSpan.FromSeconds(aSeconds), "no " + aWhat + " after " + lClock.Elapsed + ", on top: " + TopMode());
                Frames(1);
            }
        }

        public void UntilTop(string aMode, double aSeconds = 60)
        {
            Until(() => TopMode() == aMode, aMode, aSeconds);
        }

        // Runs frames for aSeconds: the modes' fades and animations go by the clock.
        public void Wait(double aSeconds)
        {
            Stopwatch lClock = Stopwatch.StartNew();
            // With aSeconds of 0 or less no frame runs.
            while (lClock.Elapsed < TimeSpan.FromSeconds(aSeconds))
            {
                Frames(1);
            }
        }

        // SDL_KEYDOWN (0x300) or SDL_KEYUP (0x301): window, state, then the key's scan code and key code.
        public void Key(Key aKey, bool aDown)
        {
            // SDL2's SDL_Event is 56 bytes. The fields not written (timestamp, window 0, repeat)
            // stay zero.
            byte[] lEvent = new byte[56];
            BitConverter.GetBytes(aDown ? 0x300 : 0x301).CopyTo(lEvent, 0);
            lEvent[12] = (byte)(aDown ? 1 : 0);
            BitConverter.GetBytes(aKey.myScanCode).CopyTo(lEvent, 16);
            BitConverter.GetBytes(aKey.myKeyCode).CopyTo(lEvent, 20);
            // SDL_PushEvent returns 1 when the event was queued, 0 when an event filter dropped it
            // and a negative value on error.
            Assert.Equal(1, SDL_PushEvent(lEvent));
        }

        // A key held for some frames and aSeconds (a level reads its input at its fixed steps, and a machine under
        // load runs few frames a second), then released as long.
        public void Hold(Key aKey, double aSeconds)
        {
            Key(aKey, true);
            // Three frames before the timed wait, so the press is read even when one frame takes
            // longer than aSeconds.
            Frames(3);
            Wait(aSeconds);
            Key(aKey, false);
            Frames(3);
            Wait(0.1);
        }

        // Holds aKey until aCondition holds (at most aSeconds).
        public void HoldUntil(Key aKey, Func<bool> aCondition, string aWhat, double aSeconds = 15)
        {
            Key(aKey, true);
            Until(aCondition, aWhat, aSeconds);
            Key(aKey, false);
            Wait(0.1);
        }

        public void Press(Key aKey)
        {
            Hold(aKey, 0.1);
        }

        // Start Game (Continue, when a save has campaign progress, comes before it), once the main menu's buttons
        // have come in: level 1 of the campaign.
        public void StartLevel()
        {
            UntilTop("MainMenuMode");
            Wait(2);
            // Any value but -1 means the menu shows Continue first, and Down moves past it to
            // Start Game.
            if (Root.Instance.myGameState.myCampaignProgression != -1)
            {
                Press(Euphoria.Tests.Key.Down);
            }
            Press(Euphoria.Tests.Key.Return);
            UntilTop("LevelMode");
            Wait(0.5);
        }

        // The pause menu's first choice, Exit To Menu.
        public void ExitToMenu()
        {
            Press(Euphoria.Tests.Key.Escape);
            UntilTop("ExitMenuMode");
            Press(Euphoria.Tests.Key.Return);
            UntilTop("MainMenuMode");
        }

        // Clicks the left button until aMode is on top: when frames are slow, the game runs more than one Update
        // for a frame, and a mode that acts once a frame may miss a click seen in the second.
        public void ClickUntilTop(string aMode)
        {
            // At most 5 clicks, about 3 s with the waits, and then the assert reports what is on
            // top.
            for (int i = 0; i < 5 && TopMode() != aMode; i++)
            {
                Click(1);
                Wait(0.3);
            }
            Assert.Equal(aMode, TopMode());
        }

        // Button 1 is the left mouse button, 3 the right.
        public void Button(uint aButton, bool aDown)
        {
            // The display is opened on first use and kept. A null name makes Xlib open the one in
            // the DISPLAY variable.
            if (myDisplay == IntPtr.Zero)
            {
                myDisplay = XOpenDisplay(IntPtr.Zero);
            }
            // XTestFakeButtonEvent returns 0 on failure. A delay of 0 sends the event at once.
            Assert.NotEqual(0, XTestFakeButtonEvent(myDisplay, aButton, aDown, 0));
            // Xlib buffers requests, and without the flush the button event could stay unsent
            // while frames run.
            XFlush(myDisplay);
        }

        // A mouse button held for some frames, so that the game reads both its press and its release.
        public void Click(uint aButton)
        {
            Button(aButton, true);
            Wait(0.3);
            Button(aButton, false);
            Wait(0.3);
        }

        public void Point(int aX, int aY)
        {
            Mouse.SetPosition(aX, aY);
            Wait(0.1);
        }

        // Places the pointer over a point of the menus' 1920 x 1080 layout, scaled to the window as the menus scale it.
        public void PointAt(float aX, float aY)
        {
            PresentationParameters lWindow = Nemesis3D.Core.Instance.myDevice.PresentationParameters;
            // E.g. in a 1280 x 720 window, (960, 540) becomes (640, 360). The scaled value is
            // truncated toward zero.
            Point((int)(aX * lWindow.BackBufferWidth / 1920), (int)(aY * lWindow.BackBufferHeight / 1080));
        }

        // A file the game saved through its save device, as Game1 reads it back at start.
        public static T ReadSave<T>(string aFile)
        {
            // The XDG base directory rule: XDG_DATA_HOME when set and not empty, else
            // ~/.local/share.
            string lData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(lData))
            {
                lData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
            }
            using (FileStream lStream = File.OpenRead(Path.Combine(lData, "Euphoria", "Project Temporality Save", aFile)))
            {
                // Throws when the file is missing or its XML does not match T.
                return (T)new XmlSerializer(typeof(T)).Deserialize(lStream);
            }
        }

        public void Dispose()
        {
            // Runs once, when the collection ends, since disposing a game shuts the process's
            // sound down.
            myGame.Exit();
            myGame.Dispose();
        }
    }

    /// <summary>
    /// xUnit makes one StartedGame for all classes in this collection and runs those classes one
    /// after another, never in parallel.
    /// </summary>
    [CollectionDefinition(StartedGame.ourCollection)]
    public class StartedGameCollection : ICollectionFixture<StartedGame>
    {
    }

    // A key by its SDL scan code and key code.
    public struct Key
    {
        public int myScanCode;
        public int myKeyCode;

        public Key(int aScanCode, int aKeyCode)
        {
            myScanCode = aScanCode;
            myKeyCode = aKeyCode;
        }

        public static readonly Key Return = new Key(40, 13);
        public static readonly Key Escape = new Key(41, 27);
        public static readonly Key Space = new Key(44, 32);
        /// <summary>
        /// SDL's key codes for keys without a character are the scan code with bit 30 set: 81 =
        /// 0x51 gives 0x40000051.
        /// </summary>
        public static readonly Key Down = new Key(81, 0x40000051);
        public static readonly Key Up = new Key(82, 0x40000052);
        /// <summary>
        /// Letter keys' key codes are their lowercase characters.
        /// </summary>
        public static readonly Key W = new Key(26, 'w');
        public static readonly Key A = new Key(4, 'a');
        public static readonly Key S = new Key(22, 's');
        public static readonly Key D = new Key(7, 'd');
        public static readonly Key LeftShift = new Key(225, 0x400000E1);
    }
}
