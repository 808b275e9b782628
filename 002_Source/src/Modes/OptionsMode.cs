/*
 * Runs the options screen: the constructor loads icons and fonts, builds a sorted, de-duplicated
 * list of the adapter's display modes, picks the entry that matches the window, and copies the
 * global options plus the live graphics settings into the data being edited. Update does its work
 * once per Render call. For the first second it only fades the tint in through EnteringUpdate, and
 * after that DisplayingUpdate draws the eight rows and turns mouse, D-pad and gamepad input into
 * calls to PressedLeft and PressedRight. ApplyChanges waits for the render thread, hands the
 * edited data to Root and writes it out as XML. Every way out pops this mode off Root's mode
 * stack. When the in-game flag is set, rows 0 to 3 (video settings) are locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Nemesis3D;
using EuphoriaGame.Gui;
using EuphoriaGame.Input;
using System.Xml.Serialization;

namespace EuphoriaGame.Modes
{
    /// <summary>
    /// Eight option rows, indexed 0 to 7: resolution, window mode, vsync, graphics level, mouse
    /// sensitivity, music, sound and invert Y. Rows 4 to 6 are 0..1 sliders; the others cycle or
    /// toggle.
    /// </summary>
    class OptionsMode : Mode
    {
        /// <summary>
        /// Set by Update and cleared by Render, so Update does its input and drawing work at most
        /// once between two Render calls.
        /// </summary>
        private bool myHasUpdatedFlag = false;
        /// <summary>
        /// Tint for every image and arrow drawn here. It starts black and EnteringUpdate lerps it
        /// toward white.
        /// </summary>
        private Color myFadeInColor = Color.Black;
        private Player.Player myCurrentPlayer = null;
        /// <summary>
        /// The tint reaches full white after 0.5 s but stays in the entering phase until
        /// myAniamtionTime (1.0 s). After that DisplayingUpdate runs and the tint stays white.
        /// </summary>
        private float myColorFadeInTime = 0.5f;
        private float myElapsedTime = 0.0f;
        private float myAniamtionTime = 1.0f;
        private Texture2D[] myOptionImages = new Texture2D[8];
        SpriteFont myFont = null;
        private Texture2D myHighLight = null;
        
        /// <summary>
        /// Layout in native front-end coordinates: row n's label sits at LabelStart + LabelOffset *
        /// n and its value at ValueStart + LabelOffset * n. For example, row 3's label is at (290,
        /// 410) and its value at (1050, 415).
        /// </summary>
        Vector2 LabelStart = new Vector2(290, 170);
        Vector2 ValueStart = new Vector2(1050, 175);
        Vector2 LabelOffset = new Vector2(0, 80);
        private Texture2D myLeftSmallArrow;
        private Texture2D myRightSmallArrow;

        /// <summary>
        /// Maps option index to screen slot. The constructor fills it as the identity 0..7. Its
        /// Count (8) also sets how far up/down selection wraps.
        /// </summary>
        private List<int> myOptionPositions = new List<int>();
        /// <summary>
        /// Identity list 0..7. A click on a left arrow picks the new selected option through it.
        /// </summary>
        private List<int> mySliderOptions = new List<int>();
        /// <summary>
        /// Index of the highlighted row, 0..7. PressedLeft and PressedRight act on this row.
        /// </summary>
        private int mySelectedOption = 0;
        /// <summary>
        /// Hold-to-repeat timers per row. -1 marks a fresh click: the next Pressed call resets it
        /// to 0 and takes one step. While the button is held the timer grows by frame time, and
        /// once past 0.5 s each step subtracts 0.04, so repeats come about every 0.04 s of hold
        /// time, roughly 25 steps of 0.01 per second.
        /// </summary>
        private List<float> mySliderTimings = new List<float>();

        /// <summary>
        /// Draws the backdrop with an Apply button on the left and a Close button on the right, and
        /// does hit tests for both.
        /// </summary>
        private FrontEndBackDropRenderer myFrontEndRenderer;
        Color myTextColor = new Color();

        /// <summary>
        /// Kept sorted by width, then by height, holding only modes at least 800 wide with no
        /// duplicates. It is filled once in the constructor.
        /// </summary>
        private List<DisplayMode> myDisplayModes = new List<DisplayMode>();
        /// <summary>
        /// Index into myDisplayModes shown in row 0 and stored by ApplyChanges. Left/right wrap it
        /// around the list.
        /// </summary>
        private int mySelectedDisplayMode = 0;
        /// <summary>
        /// Values this screen edits. The constructor sets it to Root's global options and
        /// ApplyChanges passes it back to Root and saves it.
        /// </summary>
        private OptionsData myOptionsData = new OptionsData();

        /// <summary>
        /// Mouse state of the previous displaying frame. Comparing against it detects pointer
        /// movement, which drives hover selection.
        /// </summary>
        MouseState myLastMouseState;
        /// <summary>
        /// When set, rows 0 to 3 are drawn dimmed, skipped by hover, kept out of keyboard selection
        /// and ignored by PressedLeft/PressedRight.
        /// </summary>
        private bool myIsIngameFlag;
        /// <summary>
        /// True when the last navigation came from moving the mouse. Only then does a click count
        /// as hitting the Apply or Close button.
        /// </summary>
        private bool myMovedByMouse = false;
        /// <summary>
        /// Sets up the row tables and timers, loads and registers textures, builds the display mode
        /// list, selects the mode matching the window and loads the options to edit. The in-game
        /// flag decides which rows stay editable.
        /// </summary>
        public OptionsMode(ContentManager aContent, bool aIsInGameFlag)
        {
            myIsIngameFlag = aIsInGameFlag;

            myOptionPositions.Add(0);
            myOptionPositions.Add(1);
            myOptionPositions.Add(2);
            myOptionPositions.Add(3);
            myOptionPositions.Add(4);
            myOptionPositions.Add(5);
            myOptionPositions.Add(6);
            myOptionPositions.Add(7);

            mySliderOptions.Add(0);
            mySliderOptions.Add(1);
            mySliderOptions.Add(2);
            mySliderOptions.Add(3);
            mySliderOptions.Add(4);
            mySliderOptions.Add(5);
            mySliderOptions.Add(6);
            mySliderOptions.Add(7);

            // One timer per row, all starting at 0, meaning "not being held".
            for (int myI = 0; myI < 8; myI++)
            {
                mySliderTimings.Add(0.0f);
            }

            Root.Instance.myTimedEffects.EventClear();

            myCurrentPlayer = Root.Instance.myPlayerHandler.GetCurrentPlayer();

            // The font comes from the passed content manager, while every texture below comes from
            // Core's shared one.
            myFont = aContent.Load<SpriteFont>("gfx//fonts//OptionsFont");
            myLeftSmallArrow = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//arrow_mini_left");
            myRightSmallArrow = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//arrow_mini_right");
            myOptionImages[0] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//resolution_icon");
            myOptionImages[1] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//Display_mode_icon");
            myOptionImages[2] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//vsync_icon");
            myOptionImages[3] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//Graphics_icon");
            myOptionImages[4] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//Mouse_sensetivity_icon");
            myOptionImages[5] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//Music_icon");
            myOptionImages[6] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//Sound_icon");
            myOptionImages[7] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//inversey_icon");
            myHighLight  = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//Options//long_bg_mouseover");


            // Each texture is registered with Root as a GUI texture: the two arrows, the eight row
            // icons and the highlight bar.
            Common.Root.Instance.AddGuiTexture(myLeftSmallArrow);
            Common.Root.Instance.AddGuiTexture(myRightSmallArrow);

            for (int myI = 0; myI < 8; myI++)
            {
                Common.Root.Instance.AddGuiTexture(myOptionImages[myI]);
            }

            Common.Root.Instance.AddGuiTexture(myHighLight);

            myTextColor.R = 77;
            myTextColor.G = 211;
            myTextColor.B = 255;
            myTextColor.A = 255;

            // Seeds the last mouse state so the first displaying frame does not treat the
            // pointer's current position as movement.
            myLastMouseState = Mouse.GetState();
            // The backdrop is placed at (136, 46) with Apply on the left and Close on the right.
            myFrontEndRenderer = new FrontEndBackDropRenderer(new Vector2(136, 46), LeftButtonType.APPLY, RightButtonType.CLOSE,true);

            //Get options!
            foreach (Microsoft.Xna.Framework.Graphics.DisplayMode myMode in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes)
            {
                // Copies only width and height into the program's own DisplayMode. Modes narrower
                // than 800, and sizes already in the list by DisplayMode's equality, are skipped.
                DisplayMode myModeToAdd = new DisplayMode();
                myModeToAdd.Width = myMode.Width;
                myModeToAdd.Height = myMode.Height;
                if (myModeToAdd.Width < 800 || myDisplayModes.Contains(myModeToAdd))
                {
                    continue;
                }
                // Insertion sort: the mode goes before the first entry that is wider, or equally
                // wide but taller. Example: adding 1024x600 to [800x600, 1024x768] passes index 0
                // (800 < 1024), then inserts at index 1 because 768 > 600, giving [800x600,
                // 1024x600, 1024x768].
                int myIndexInList = 0;
                for (myIndexInList = 0; myIndexInList < myDisplayModes.Count; myIndexInList++)
                {
                    if (myDisplayModes[myIndexInList].Width > myModeToAdd.Width)
                    {
                        myDisplayModes.Insert(myIndexInList, myModeToAdd);
                        break;
                    }
                    else if (myDisplayModes[myIndexInList].Width == myModeToAdd.Width)
                    {
                        if(myDisplayModes[myIndexInList].Height > myModeToAdd.Height)
                        {
                            myDisplayModes.Insert(myIndexInList, myModeToAdd);
                            break;
                        }
                    }
                }
                // The index equals Count only when the loop ran through without inserting. After
                // an insert the index is below the grown Count, so the mode is never added twice.
                if (myIndexInList == myDisplayModes.Count)
                {
                    myDisplayModes.Add(myModeToAdd);
                }
            }
            {
                // Picks the list entry for the current window size. An exact width and height
                // match wins; otherwise the fallback is the same-width candidate, and failing that
                // index 0, the smallest mode.
                int myClosesNonWidthAt = -1;
                {
                    int myClosesHeight = int.MaxValue; 
                    mySelectedDisplayMode = -1;
                    {
                        for (int myI = 0; myI < myDisplayModes.Count;myI++)
                        {
                            DisplayMode myMode = myDisplayModes[myI];
                            // Exact match with the window's client size: select it and stop.
                            if (myMode.Width == Root.Instance.myWindow.ClientBounds.Width &&
                                myMode.Height == Root.Instance.myWindow.ClientBounds.Height)
                            {
                                mySelectedDisplayMode = myI;
                                break;
                            }
                            else if (myMode.Width == Root.Instance.myWindow.ClientBounds.Width)
                            {
                                if (Math.Abs(myMode.Height - Root.Instance.myWindow.ClientBounds.Width) < myClosesHeight)
                                {
                                    myClosesHeight = Math.Abs(myMode.Height - Root.Instance.myWindow.ClientBounds.Width);
                                    myClosesNonWidthAt = myI;
                                    break;
                                }
                                break;
                            }
                        }

                        // -1 means no exact match was found, so the recorded same-width candidate
                        // is used, or index 0 if there was none.
                        if (mySelectedDisplayMode == -1)
                        {
                            mySelectedDisplayMode = myClosesNonWidthAt;
                            if(mySelectedDisplayMode == -1)
                            {
                                mySelectedDisplayMode = 0;
                            }
                        }
                        myOptionsData = Root.Instance.GlobalOptionsData;

                        // With ForceFullScreen set, the graphics manager's fullscreen flag is
                        // cleared before it is copied below, so the screen opens on WINDOWED.
                        if (Root.Instance.ForceFullScreen)
                        {
                            Root.Instance.myGFXManager.IsFullScreen = false;
                        }

                        // The live graphics manager and Core values replace the stored ones, so
                        // the screen opens showing the current state. The graphics level enum
                        // becomes an int in 0..4.
                        myOptionsData.myUseFullscreen = Root.Instance.myGFXManager.IsFullScreen;
                        myOptionsData.myWaitForVSync = Root.Instance.myGFXManager.SynchronizeWithVerticalRetrace;
                        myOptionsData.mySelectedGraphicsLevel = (int)Core.Instance.myGraphicsLevel;
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the screen without applying by popping this mode.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }
        #region Button actions

        /// <summary>
        /// Moves the selected row's value one step back. Rows 0 to 3 change only outside the game.
        /// Row 0 wraps: with 5 modes, index 0 becomes (0 - 1 + 5) % 5 = 4. Row 1 toggles unless
        /// ForceFullScreen is set, row 2 toggles, and row 3 cycles the 5 graphics levels, taking 0
        /// to 4.
        /// </summary>
        private void PressedLeft()
        {
            if (!myIsIngameFlag)
            {
                if (mySelectedOption == 0)
                {
                    mySelectedDisplayMode = (mySelectedDisplayMode - 1 + myDisplayModes.Count) % myDisplayModes.Count;
                }
                else if(mySelectedOption == 1)
                {
                    if (!Root.Instance.ForceFullScreen)
                    {
                        myOptionsData.myUseFullscreen = !myOptionsData.myUseFullscreen;
                    }
                }
                else if (mySelectedOption == 2)
                {
                    myOptionsData.myWaitForVSync = !myOptionsData.myWaitForVSync;
                }
                else if (mySelectedOption == 3)
                {
                    myOptionsData.mySelectedGraphicsLevel = (myOptionsData.mySelectedGraphicsLevel - 1 + 5) % 5;
                }
            }
            // Slider rows step by 0.01, floored at 0, but only on a fresh click (timer -1) or once
            // the hold timer passes 0.5 s. Keyboard presses leave the timer at 0, so this path
            // alone does not step them.
            if (mySelectedOption == 4)
            {
                // Fresh click: reset the timer so the hold delay starts over, and take one step
                // now.
                if (mySliderTimings[4] == -1)
                {
                    mySliderTimings[4] = 0;
                    myOptionsData.myMouseSensetivity = Math.Max(myOptionsData.myMouseSensetivity - 0.01f, 0.00f);
                }
                else if (mySliderTimings[4] > 0.5)
                {
                    mySliderTimings[4] -= 0.04f;
                    myOptionsData.myMouseSensetivity = Math.Max(myOptionsData.myMouseSensetivity - 0.01f, 0.00f);
                }
            }
            else if (mySelectedOption == 5)
            {
                if (mySliderTimings[5] == -1)
                {
                    mySliderTimings[5] = 0;
                    myOptionsData.myMusicLevel = Math.Max(myOptionsData.myMusicLevel - 0.01f, 0.00f);
                }
                else if (mySliderTimings[5] > 0.5)
                {
                    mySliderTimings[5] -= 0.04f;
                    myOptionsData.myMusicLevel = Math.Max(myOptionsData.myMusicLevel - 0.01f, 0.00f);
                }
            }
            else if (mySelectedOption == 6)
            {
                if (mySliderTimings[6] == -1)
                {
                    mySliderTimings[6] = 0;
                    myOptionsData.mySoundLevel = Math.Max(myOptionsData.mySoundLevel - 0.01f, 0.00f);
                }
                else if (mySliderTimings[6] > 0.5)
                {
                    mySliderTimings[6] -= 0.04f;
                    myOptionsData.mySoundLevel = Math.Max(myOptionsData.mySoundLevel - 0.01f, 0.00f);
                }
            }
            else if (mySelectedOption == 7)
            {
                // Invert Y has two states, so both arrows toggle it.
                myOptionsData.myInverseYFlag = !myOptionsData.myInverseYFlag;
            }
        }

        /// <summary>
        /// Mirror of PressedLeft that moves the value one step forward, with the same in-game lock
        /// and the same slider timing rules.
        /// </summary>
        private void PressedRight()
        {
            if (!myIsIngameFlag)
            {
                if (mySelectedOption == 0)
                {
                    // With 5 modes, index 4 becomes (4 + 1 + 5) % 5 = 0, wrapping to the smallest
                    // mode.
                    mySelectedDisplayMode = (mySelectedDisplayMode + 1 + myDisplayModes.Count) % myDisplayModes.Count;
                }
                else if(mySelectedOption == 1)
                {
                    if (!Root.Instance.ForceFullScreen)
                    {
                        myOptionsData.myUseFullscreen = !myOptionsData.myUseFullscreen;
                    }
                }
                else if(mySelectedOption == 2)
                {
                    myOptionsData.myWaitForVSync = !myOptionsData.myWaitForVSync;
                }
                else if (mySelectedOption == 3)
                {
                    // Graphics level 4 becomes (4 + 1 + 5) % 5 = 0, wrapping back to the lowest
                    // level.
                    myOptionsData.mySelectedGraphicsLevel = (myOptionsData.mySelectedGraphicsLevel + 1 + 5) % 5;
                }
            }
            if (mySelectedOption == 4)
            {
                if (mySliderTimings[4] == -1)
                {
                    mySliderTimings[4] = 0;
                    // Clamped at 1.0: 0.995 + 0.01 gives 1.0, not 1.005.
                    myOptionsData.myMouseSensetivity = Math.Min(myOptionsData.myMouseSensetivity + 0.01f, 1.00f);
                }
                else if (mySliderTimings[4] > 0.5)
                {
                    mySliderTimings[4] -= 0.04f;
                    myOptionsData.myMouseSensetivity = Math.Min(myOptionsData.myMouseSensetivity + 0.01f, 1.00f);
                }
            }
            else if (mySelectedOption == 5)
            {
                if (mySliderTimings[5] == -1)
                {
                    mySliderTimings[5] = 0;
                    myOptionsData.myMusicLevel = Math.Min(myOptionsData.myMusicLevel + 0.01f, 1.00f);
                }
                else if (mySliderTimings[5] > 0.5)
                {
                    mySliderTimings[5] -= 0.04f;
                    myOptionsData.myMusicLevel = Math.Min(myOptionsData.myMusicLevel + 0.01f, 1.00f);
                }
            }
            else if (mySelectedOption == 6)
            {
                if (mySliderTimings[6] == -1)
                {
                    mySliderTimings[6] = 0;
                    myOptionsData.mySoundLevel = Math.Min(myOptionsData.mySoundLevel + 0.01f, 1.00f);
                }
                else if (mySliderTimings[6] > 0.5)
                {
                    mySliderTimings[6] -= 0.04f;
                    myOptionsData.mySoundLevel = Math.Min(myOptionsData.mySoundLevel + 0.01f, 1.00f);
                }
            }
            else if (mySelectedOption == 7)
            {
                myOptionsData.myInverseYFlag = !myOptionsData.myInverseYFlag;
            }
        }
        #endregion

        #region GameStates
        /// <summary>
        /// Runs each frame once the fade-in ends. Drawing comes first: the highlight, icons, values
        /// and arrows. Then come hover selection, up/down, the in-game clamp, left/right, clicks
        /// and holds, back, gamepad Y, and finally storing the mouse state for the next frame's
        /// movement check.
        /// </summary>
        public void DisplayingUpdate(float aElapsedTime)
        {
            InputState myInputState = Root.Instance.myInputManager.GetState();
            MouseState myMouseState = Mouse.GetState();

            // Layout and hit tests use native front-end coordinates, so the window-space pointer
            // is converted first.
            Vector2 myMousePositionInNative = Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(new Vector2(myMouseState.X, myMouseState.Y));

            // The highlight bar sits 22 left and 30 up from the label. For row 2 that is (290,
            // 330) - (22, 30) = (268, 300).
            Vector2 myHightLightStart = LabelStart + LabelOffset * myOptionPositions[mySelectedOption] - new Vector2(22, 30);


            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                myHightLightStart,
                myHighLight,
                myFadeInColor);


            // Outside the game, row 1's icon is drawn at quarter intensity when ForceFullScreen
            // locks it. Integer division takes a white tint to (63, 63, 63, 63).
            if (!myIsIngameFlag)
            {
                for (int myI = 0; myI < 8; myI++)
                {
                    if (myI == 1)
                    {
                        // Disable full screen resolution.
                        if (!Root.Instance.ForceFullScreen)
                        {
                            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                                LabelStart + LabelOffset * myOptionPositions[myI] - new Vector2(26, 44),
                                myOptionImages[myI],
                                myFadeInColor);
                        }
                        else
                        {
                            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                                LabelStart + LabelOffset * myOptionPositions[myI] - new Vector2(26, 44),
                                myOptionImages[myI],
                                new Color(myFadeInColor.R / 4, myFadeInColor.G / 4, myFadeInColor.B / 4, myFadeInColor.A / 4));
                        
                        }
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                            LabelStart + LabelOffset * myOptionPositions[myI] - new Vector2(26, 44),
                            myOptionImages[myI],
                            myFadeInColor);
                    }
                }
            }
            else
            {
                // In game, rows 0 to 3 are drawn at quarter intensity to show they are locked.
                for (int myI = 0; myI < 8; myI++)
                {
                    if (myI < 4)
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                            LabelStart + LabelOffset * myOptionPositions[myI] - new Vector2(26, 44),
                            myOptionImages[myI],
                            new Color(myFadeInColor.R / 4, myFadeInColor.G / 4, myFadeInColor.B / 4, myFadeInColor.A / 4));
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                            LabelStart + LabelOffset * myOptionPositions[myI] - new Vector2(26, 44),
                            myOptionImages[myI],
                            myFadeInColor);
                    }
                }
            }
            // Values for rows 0 to 3 use the light colour when editable and the grey (53, 62, 61,
            // 64) when locked, by ForceFullScreen for row 1 or by the in-game flag for all four.
            if (!myIsIngameFlag)
            {
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                    ValueStart + LabelOffset * myOptionPositions[0] - Vector2.UnitY * 27,
                    myDisplayModes[mySelectedDisplayMode].ToString(),
                    myFont, new Color(215, 251, 247));

                if (Root.Instance.ForceFullScreen)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[1] - Vector2.UnitY * 27,
                        myOptionsData.myUseFullscreen ? "FULLSCREEN" : "WINDOWED",
                        myFont,
                        new Color(53, 62, 61, 64));
                }
                else
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[1] - Vector2.UnitY * 27,
                        myOptionsData.myUseFullscreen ? "FULLSCREEN" : "WINDOWED",
                        myFont, new Color(215, 251, 247));
                }

                Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                    ValueStart + LabelOffset * myOptionPositions[2] - Vector2.UnitY * 27,
                    myOptionsData.myWaitForVSync ? "YES" : "NO",
                    myFont, new Color(215, 251, 247));

                // Graphics levels 0 to 4 map to LOW, MEDIUM, HIGH, VERY HIGH and ULTRA. Any other
                // value draws no text.
                if (myOptionsData.mySelectedGraphicsLevel == 0)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "LOW",
                        myFont,
                        new Color(215, 251, 247));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 1)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "MEDIUM",
                        myFont,
                        new Color(215, 251, 247));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 2)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "HIGH",
                        myFont,
                        new Color(215, 251, 247));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 3)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "VERY HIGH",
                        myFont,
                        new Color(215, 251, 247));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 4)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "ULTRA",
                        myFont,
                        new Color(215, 251, 247));
                }
            }
            else
            {

                Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                    ValueStart + LabelOffset * myOptionPositions[0] - Vector2.UnitY * 27,
                    myDisplayModes[mySelectedDisplayMode].ToString(),
                    myFont, new Color(53, 62, 61, 64));

                Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                    ValueStart + LabelOffset * myOptionPositions[1] - Vector2.UnitY * 27,
                    myOptionsData.myUseFullscreen ? "FULLSCREEN" : "WINDOWED",
                    myFont, new Color(53, 62, 61, 64));

                Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                    ValueStart + LabelOffset * myOptionPositions[2] - Vector2.UnitY * 27,
                    myOptionsData.myWaitForVSync ? "YES" : "NO",
                    myFont, new Color(53, 62, 61, 64));

                if (myOptionsData.mySelectedGraphicsLevel == 0)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "LOW",
                        myFont,
                        new Color(53, 62, 61, 64));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 1)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "MEDIUM",
                        myFont,
                        new Color(53, 62, 61, 64));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 2)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "HIGH",
                        myFont,
                        new Color(53, 62, 61, 64));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 3)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "VERY HIGH",
                        myFont,
                        new Color(53, 62, 61, 64));
                }
                if (myOptionsData.mySelectedGraphicsLevel == 4)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                        ValueStart + LabelOffset * myOptionPositions[3] - Vector2.UnitY * 27,
                        "ULTRA",
                        myFont,
                        new Color(53, 62, 61, 64));
                }
            }


            // Slider values show as rounded percentages: 0.456 becomes 46%.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                ValueStart + LabelOffset * myOptionPositions[4] - Vector2.UnitY * 27,
                (Math.Round(myOptionsData.myMouseSensetivity * 100)) + "%",
                myFont, new Color(215, 251, 247));

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                ValueStart + LabelOffset * myOptionPositions[5] - Vector2.UnitY * 27,
                (Math.Round(myOptionsData.myMusicLevel * 100)) + "%",
                myFont, new Color(215, 251, 247));

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                ValueStart + LabelOffset * myOptionPositions[6] - Vector2.UnitY * 27,
                (Math.Round(myOptionsData.mySoundLevel * 100)) + "%",
                myFont, new Color(215, 251, 247));

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(
                ValueStart + LabelOffset * myOptionPositions[7] - Vector2.UnitY * 27,
                (myOptionsData.myInverseYFlag ? "YES" : "NO"),
                myFont, new Color(215, 251, 247));

            // Arrows are drawn only on the selected row, 80 left of and 350 right of the value
            // position. For row 0 that is (970, 149) and (1400, 149). The click hit test below
            // uses the same anchors.
            for (int myI = 0; myI < mySliderOptions.Count; myI++)
            {
                if (myI == mySelectedOption)
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                    ValueStart + LabelOffset * myOptionPositions[myI] - Vector2.UnitY * 26 - Vector2.UnitX * 80,
                    myLeftSmallArrow,
                    myFadeInColor);//Left

                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(
                    ValueStart + LabelOffset * myOptionPositions[myI] - Vector2.UnitY * 26 + Vector2.UnitX * 350,
                    myRightSmallArrow,
                    myFadeInColor);//Right
                }
            }

            // Handle Mouse controls

            if (myLastMouseState.X != myMouseState.X
                || myLastMouseState.Y != myMouseState.Y)
            {
                // Any pointer movement re-selects by height: the last row whose label top lies
                // above the pointer wins. A pointer at y 400 passes rows at 170, 250 and 330,
                // selecting row 2. A pointer above 170 leaves the selection unchanged. With
                // ForceFullScreen, row 1 is skipped, so its band selects row 0.
                myMovedByMouse = true;

                if (!myIsIngameFlag)
                {
                    for (int myI = 0; myI < myOptionPositions.Count; myI++)
                    {
                        if (Root.Instance.ForceFullScreen)
                        {
                            if (myI != 1)
                            {
                                Vector2 myMouseRangeBegin = LabelStart + LabelOffset * myOptionPositions[myI];
                                if (myMousePositionInNative.Y > myMouseRangeBegin.Y)
                                {
                                    mySelectedOption = myI;
                                }
                            }
                        }
                        else
                        {
                            Vector2 myMouseRangeBegin = LabelStart + LabelOffset * myOptionPositions[myI];
                            if (myMousePositionInNative.Y > myMouseRangeBegin.Y)
                            {
                                mySelectedOption = myI;
                            }
                        }
                    }
                }
                else
                {
                    // Ingame mode -> only mouse and audio changeable
                    for (int myI = 4; myI < myOptionPositions.Count; myI++)
                    {
                        // Only rows 4 to 7 are checked. A pointer above row 4's band changes
                        // nothing here.
                        Vector2 myMouseRangeBegin = LabelStart + LabelOffset * myOptionPositions[myI];
                        if (myMousePositionInNative.Y > myMouseRangeBegin.Y)
                        {
                            mySelectedOption = myI;
                        }
                    }
                }
            }

            // Handle Keyboard inputs

            if (Root.Instance.myDPADHandler.DownPressed())
            {
                // Down wraps from 7 to 0. Keyboard navigation turns off mouse mode, so button hit
                // tests stop counting until the pointer moves again.
                myMovedByMouse = false;

                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                mySelectedOption = (mySelectedOption + 1 + myOptionPositions.Count) % myOptionPositions.Count;
                
            }
            else if (Root.Instance.myDPADHandler.UpPressed())
            {
                myMovedByMouse = false;
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                mySelectedOption = (mySelectedOption - 1 + myOptionPositions.Count) % myOptionPositions.Count;
            }


            // In game, any selection below row 4 jumps to row 7. Down from 7 wraps to 0 and lands
            // back on 7; up from 4 goes to 3 and also lands on 7.
            if (myIsIngameFlag)
            {
                if (mySelectedOption < 4)
                {
                    mySelectedOption = myOptionPositions.Count - 1;
                }
            }
            {
                // D-pad left/right step the selected row's value. Slider rows only step through
                // the timer rules in PressedLeft/PressedRight.
                if (Root.Instance.myDPADHandler.LeftPressed())
                {
                    myMovedByMouse = false;
                    PressedLeft();
                    Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                }
                else if (Root.Instance.myDPADHandler.RightPressed())
                {
                    myMovedByMouse = false;
                    Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                    PressedRight();
                }
            }

            // In this block, selectItemInMenu marks a click and arms the slider timers, while
            // Activate alone advances the hold timers of rows 4 to 6. Close and Apply are checked
            // first and only when the mouse was the last input.
            if (myInputState.selectItemInMenu || myInputState.Activate)
            {
                // Close leaves without applying the edited values.
                if (myMovedByMouse && myFrontEndRenderer.IsOverRightButton(
                Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(
                new Vector2(myMouseState.X, myMouseState.Y))))
                {
                    if (myInputState.selectItemInMenu)
                    {
                        Root.Instance.myModeStack.Pop();
                        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                    }
                }
                else if (myMovedByMouse && myFrontEndRenderer.IsOverLeftButton(
               Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(
               new Vector2(myMouseState.X, myMouseState.Y))))
                {
                    // Apply pushes the values to Root, saves them, then pops the mode.
                    if (myInputState.selectItemInMenu)
                    {
                        ApplyChanges();
                        Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                        Root.Instance.myModeStack.Pop();
                    }
                }
                else
                {
                    // Box the size of the small arrow whose bottom-right corner is the pointer. It
                    // contains an arrow's anchor exactly when the pointer lies within an
                    // arrow-sized area right and below that anchor.
                    Rectangle myLeftArrow = new Rectangle(
                        (int)myMousePositionInNative.X - myLeftSmallArrow.Width,
                        (int)myMousePositionInNative.Y - myLeftSmallArrow.Height,
                        myLeftSmallArrow.Width,
                        myLeftSmallArrow.Height);

                    bool myClickedSomethingFlag = false;
                    for (int myI = 0; myI < myOptionPositions.Count; myI++)
                    {
                        // The same anchors that the arrow drawing uses for this row.
                        Vector2 myPosition = ValueStart + LabelOffset * myOptionPositions[myI];

                        Vector2 myClickPositionLeft = myPosition - Vector2.UnitY * 26 - Vector2.UnitX * 80;
                        Vector2 myClickPositionRight = myPosition - Vector2.UnitY * 26 + Vector2.UnitX * 350;

                        // Every row on a click, or only the slider rows 4 to 6 while held, since
                        // && binds tighter than ||.
                        if (myInputState.selectItemInMenu || myI > 3 && myI < 7)
                        {
                            if (myInputState.selectItemInMenu)
                            {
                                // A click arms each timer with -1 so the next Pressed call steps
                                // once immediately. A hold adds frame time toward the 0.5 s repeat
                                // threshold.
                                mySliderTimings[myI] = -1;
                            }
                            else
                            {
                                mySliderTimings[myI] += aElapsedTime;
                            }
                            if (myInputState.selectItemInMenu)
                            {
                                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                            }
                            // A hit on the left arrow first selects that row and then steps it
                            // back. A hit on the right arrow steps whichever row mySelectedOption
                            // names at that point.
                            if (myLeftArrow.Contains((int)myClickPositionLeft.X, (int)myClickPositionLeft.Y))
                            {
                                myClickedSomethingFlag = true;
                                mySelectedOption = mySliderOptions[myI];
                                PressedLeft();
                            }
                            else if (myLeftArrow.Contains((int)myClickPositionRight.X, (int)myClickPositionRight.Y))
                            {
                                myClickedSomethingFlag = true;
                                PressedRight();
                            }
                        }
                    }

                    // if pressed in menu but not on an arrow, then it's considered a button press for selection
                    if (myInputState.selectItemInMenu && !myClickedSomethingFlag)
                    {
                        // Every timer was armed with -1 in the loop above, so a click off the
                        // arrows steps a slider row up 0.01 at once, toggles row 1, 2 or 7, or
                        // advances row 0 or 3 (rows 0 to 3 only outside the game).
                        PressedRight();
                    }
                }
            }
            else
            {
                // With neither input active, every timer goes back to 0, so the next hold waits
                // the full 0.5 s again.
                for (int myI = 0; myI < 8; myI++)
                {
                    mySliderTimings[myI] = 0;
                }

            }
            // Back leaves without applying.
            if (myInputState.goBackInMenu)
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                Root.Instance.myModeStack.Pop();
            }

            // Gamepad Y on the current player's pad applies, saves and closes in one press.
            if (GamePad.GetState(Root.Instance.myPlayerHandler.GetCurrentPlayer().myPlayerIndex).IsButtonDown(Buttons.Y))
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                ApplyChanges();
                Root.Instance.myModeStack.Pop();
            }

            // Stored after all input handling so the next frame compares against this frame's
            // position.
            myLastMouseState = myMouseState;
        }

        /// <summary>
        /// Fade-in tint: at 0.25 s elapsed the factor is 0.25 / 0.5 = 0.5, giving a halfway grey.
        /// From 0.5 s on, Math.Min holds it at full white.
        /// </summary>
        public void EnteringUpdate()
        {
            myFadeInColor = Color.Lerp(Color.Black, Color.White, Math.Min(1, myElapsedTime / myColorFadeInTime));
        }
        #endregion

        #region Update and Render
        /// <summary>
        /// The resolution scale and input manager update on every call, but the rest runs only once
        /// until Render clears myHasUpdatedFlag. Within that, the backdrop is drawn first, then the
        /// mode's phase, then the backdrop's post pass, then the timed effects are advanced.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();
            Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, false);
            if (myHasUpdatedFlag)
            {
                return;
            }
            myHasUpdatedFlag = true;

            // Frame time in seconds: 16.7 ms gives 0.0167. This same delta feeds the D-pad, the
            // fade clock and the slider timers.
            float myTimeDelta = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;
            myElapsedTime += myTimeDelta;

            Root.Instance.myDPADHandler.Update(myTimeDelta);

            MouseState myMouseState = Mouse.GetState();
            // The backdrop gets the raw window pointer position, not the converted one used for
            // the rows.
            myFrontEndRenderer.Render(myFadeInColor, new Vector2(myMouseState.X, myMouseState.Y));

            // Elapsed time below myAniamtionTime (1.0 s) only fades in, so no input is handled
            // during the first second.
            if (myElapsedTime < myAniamtionTime)
            {
                EnteringUpdate();
            }
            else
            {
                DisplayingUpdate(myTimeDelta);
            }

            myFrontEndRenderer.PostRender(myFadeInColor);

            Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f);
        }

        /// <summary>
        /// Draws the frame with menu rendering and portal culling, then clears myHasUpdatedFlag so
        /// the next Update does its work.
        /// </summary>
        public void Render(GameTime gameTime)
        {
            float myTimeDelta = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;
            Core.Instance.myLogicRenderer.RenderFrame(null, null, myTimeDelta, RenderingType.MENU, CullingType.PORTALS);
            myHasUpdatedFlag = false;
        }
        #endregion

        #region Save/Load
        /// <summary>
        /// Stops the render thread from starting and spins, yielding the time slice with Sleep(0),
        /// until Core reports it finished, so the new settings go in while no frame is rendering.
        /// It then stores the chosen mode, hands the data to Root and saves it.
        /// </summary>
        public void ApplyChanges()
        {
            Core.Instance.IsRenderThreadAllowedToStart = false;
            while (!Core.Instance.IsRenderThreadFinished)
            {
                System.Threading.Thread.Sleep(0);
            }

            // The resolution lives in myDisplayModes, not in the options data, so it is copied in
            // here before handing over.
            myOptionsData.myDisplayMode = myDisplayModes[mySelectedDisplayMode];
            // Root gets false when called in game and true from the front end.
            if (myIsIngameFlag)
            {
                Root.Instance.ApplyGlobalOptionsData(myOptionsData, false);
            }
            else
            {
                Root.Instance.ApplyGlobalOptionsData(myOptionsData, true);
            }
            SaveOptions();
        }

        /// <summary>
        /// Polls every 10 ms until the save device reports ready, then asks it to save
        /// asynchronously to Root's container and options file name. The callback serialises the
        /// myOptionsData field as XML into the stream the device supplies, reading the field when
        /// the callback runs.
        /// </summary>
        void SaveOptions()
        {
            while (!Root.Instance.mySaveDevice.IsReady)
            {
                System.Threading.Thread.Sleep(10);
            }
            XmlSerializer myOptionsData_ = new XmlSerializer(typeof(OptionsData));

            Root.Instance.mySaveDevice.SaveAsync(Root.Instance.SaveContainer, Root.Instance.OptionsFileName, stream =>
            {
                myOptionsData_.Serialize(stream, myOptionsData);
            });
        }
        #endregion
    }
}
