/*
 * Scrolls a list of credit lines up the screen over the front-end backdrop, fading in from black
 * at the start and back to black when closing, then removes itself from the mode stack. The
 * constructor fills three parallel lists (text, color, font) that are read together by index.
 * Update does both logic and drawing: it polls input, moves the scroll offset by elapsed time,
 * draws the backdrop and every line centered, and sets the closing flag on back or select input or
 * once the last line has left the top. Render only issues the menu frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using EuphoriaGame.Input;
using System.Collections.Generic;
using EuphoriaGame.Gui;
using System;
using Nemesis3D;

namespace EuphoriaGame.Modes
{
    class CreditsMode : Mode
    {
        /// <summary>
        /// Text, color and font lists are parallel, so index i of each describes one line; every
        /// Add to one list must be matched in the other two, or Update reads past the end or pairs
        /// the wrong font and color.
        /// </summary>
        List<string> myCreditsList;
        List<Color> myCreditsColorList;
        List<SpriteFont> myCreditsFontList;
        SpriteFont myHeadlineFont;
        SpriteFont myCreditsFont;
        SpriteFont myRealCreditsFont;

        /// <summary>
        /// Set to the back buffer height, which puts the top of the first line at the bottom edge
        /// of the screen so the credits scroll in from below.
        /// </summary>
        float myStartHeight;
        /// <summary>
        /// Y of the first line; it only decreases, and every later line is placed below it by line
        /// spacing.
        /// </summary>
        float myCurrentHeight;
        float myFontSizeY;
        /// <summary>
        /// Pixels per second: Update subtracts speed times elapsed seconds, so at 60 frames per
        /// second each frame moves about 0.33 pixels.
        /// </summary>
        float myScrollSpeed = 20;

        /// <summary>
        /// Counts seconds only after closing has started and the fade-in has ended; it drives the
        /// fade-out.
        /// </summary>
        float myClosingTime;
        float myElapsedTime;
        /// <summary>
        /// Length in seconds of both the fade-in and the fade-out.
        /// </summary>
        float myColorFadeInTime = 0.6f;
        /// <summary>
        /// Set by menu input or by the list scrolling past the top; nothing in this class clears
        /// it.
        /// </summary>
        bool myIsClosingFlag;
        /// <summary>
        /// Tint passed to the backdrop renderer, moved between black and white by the fade phases.
        /// </summary>
        Color myFadeInColor = Color.White;

        Color LightBlue;

        FrontEndBackDropRenderer myFrontEndRenderer;
        Player.Player myCurrentPlayer;

        /// <summary>
        /// Reads the back buffer size and loads fonts once here, so the starting height follows the
        /// resolution at construction.
        /// </summary>
        public CreditsMode()
        {
            myStartHeight = Core.Instance.myDevice.PresentationParameters.BackBufferHeight;
            myCurrentHeight = myStartHeight;
            myCreditsFont = Core.Instance.myContent.Load<SpriteFont>("gfx/fonts/FinishedFont");
            myRealCreditsFont = Core.Instance.myContent.Load<SpriteFont>("gfx/fonts/TimeFont");
            myHeadlineFont = Core.Instance.myContent.Load<SpriteFont>("gfx/fonts/CreditsFont");

            myFontSizeY = myCreditsFont.LineSpacing;

            // Backdrop shown with no left or right buttons.
            myFrontEndRenderer = new FrontEndBackDropRenderer(new Vector2(136f, 46f), LeftButtonType.NONE, RightButtonType.NONE, false);

            myCurrentPlayer = Root.Instance.myPlayerHandler.GetCurrentPlayer();

            LightBlue = new Color();
            LightBlue.R = 74;
            LightBlue.G = 172;
            LightBlue.B = 201;

            myCreditsList = new List<string>();
            myCreditsColorList = new List<Color>();
            myCreditsFontList = new List<SpriteFont>();

            // Title line, drawn with its own font above all sections.
            myCreditsList.Add("Credits");
            myCreditsColorList.Add(Color.CornflowerBlue);
            myCreditsFontList.Add(myRealCreditsFont);

            // Empty strings act as spacer lines: they still move the next line down by the font's
            // line spacing.
            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            // Section headings use the headline font and light blue; the lines under them use the
            // names font and off-white.
            myCreditsList.Add("Producer");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Alex Brook");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Programming");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Alex Brook");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Sam Fielding");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Art");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Robin Vale");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Tom Archer");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Maria Stone");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Paul Winter");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Emma Reed");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Writing & Level Design"); 
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Chris Lowell");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Animation");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Leo Harding");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Music");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Ben Morrow");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Sound Effects");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Oscar Hale");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            
            myCreditsList.Add("Additional Art");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Nick Dunmore");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Ian Parsons");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Ray Whitfield");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Additional Level Design");
            myCreditsColorList.Add(Color.LightBlue);
            myCreditsFontList.Add(myHeadlineFont);

            myCreditsList.Add("Karl Ashby");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            // This heading is added with the names font and color, so it is drawn like a name line
            // rather than like other headings.
            myCreditsList.Add("Indiegogo Funder Credits");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            
            myCreditsList.Add("Lisa Crane");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Nora Fenwick");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Adam Prescott");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("Hugo Bramley");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);


            // Trailing blank lines lengthen the list, so the end-of-scroll check in Update waits
            // until these have also passed the top, holding the screen after the last name is
            // gone.
            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);

            myCreditsList.Add("");
            myCreditsColorList.Add(Color.AntiqueWhite);
            myCreditsFontList.Add(myCreditsFont);
        }

        public void Update(GameTime gameTime)
        {
            // Input is updated with this frame's seconds before GetState, so the state read below
            // belongs to this frame.
            Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, true);

            InputState inputAction = Root.Instance.myInputManager.GetState();

            // Example: after 10 seconds at 20 pixels per second the first line sits 200 pixels
            // above its start.
            myCurrentHeight -= myScrollSpeed * (float)gameTime.ElapsedGameTime.TotalSeconds;
            myElapsedTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Walks down the list while drawing; after the loop it is the y just below the last
            // line.
            float tempCurrentHeight = myCurrentHeight;

            float tempFadeInValue = 0.0f;

            // Fade-in takes priority: a close requested within the first 0.6 seconds only begins
            // fading out once the fade-in time has passed.
            if (myElapsedTime < myColorFadeInTime)
            {
                // Example: at 0.3 seconds the ratio is 0.5, so the backdrop is halfway between
                // black and white and text is drawn at half strength.
                myFadeInColor = Color.Lerp(Color.Black, Color.White, Math.Min(1f, myElapsedTime / myColorFadeInTime));
                tempFadeInValue = Math.Min(1f, myElapsedTime / myColorFadeInTime);
            }
            else if (myIsClosingFlag)
            {
                // Example: 0.3 seconds into closing gives a fade value of 0.5; past 0.6 seconds
                // ModeFinished is called.
                myClosingTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                myFadeInColor = Color.Lerp(Color.White, Color.Black, Math.Max(0f, myClosingTime / myColorFadeInTime));
                tempFadeInValue = 1f - Math.Max(0f, myClosingTime / myColorFadeInTime);
                // The rest of Update still runs after ModeFinished, so this frame's text is drawn
                // anyway.
                if (myClosingTime > myColorFadeInTime)
                {
                    ModeFinished();
                }
            }
            else
            {
                tempFadeInValue = 1f;
            }

            // The backdrop is drawn before the text in the same Update.
            myFrontEndRenderer.Render(myFadeInColor, Vector2.Zero);

            for (int i = 0; i < myCreditsList.Count; i++)
            {
                // Centering: x is half the back buffer width (integer division) minus half the
                // measured width; 1280 wide and 200 pixel text gives 540.
                Vector2 tempSize = myCreditsFontList[i].MeasureString(myCreditsList[i]);

                // Each line's color is lerped from black by the same fade value as the backdrop,
                // so text and background fade together.
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawText(new Vector2((Core.Instance.myDevice.PresentationParameters.BackBufferWidth / 2) - (tempSize.X / 2f), tempCurrentHeight), myCreditsList[i], myCreditsFontList[i], Color.Lerp(Color.Black, myCreditsColorList[i], tempFadeInValue));
                // Advancing by each line's own font spacing lets headline and name fonts stack
                // without overlapping.
                tempCurrentHeight += myCreditsFontList[i].LineSpacing;
            }

            // Back or select only sets the flag; the fade-out branch runs from the next Update on.
            if (inputAction.goBackInMenu || inputAction.selectItemInMenu)
            {
                myIsClosingFlag = true;
            }

            // Once the y below the last line is above -10, every line, trailing blanks included,
            // has left the top.
            if (tempCurrentHeight < -10f)
            {
                myIsClosingFlag = true;
            }

        }


        /// <summary>
        /// Pops this mode off the stack and sets the music track by its content path.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
            Root.Instance.mySongHandler.SetSong("Audio\\Music\\PT_01_fate_horizon");
        }

        /// <summary>
        /// Draws the menu frame only; the credit text comes from Update through the debug renderer.
        /// </summary>
        public void Render(GameTime gameTime)
        {
            Core.Instance.myLogicRenderer.RenderFrame(null, null, 0.05f, RenderingType.MENU, CullingType.PORTALS);            
        }
    }
}
