/*
 * Runs a modal message box drawn over the rendered scene while audio is paused. It opens by
 * growing a backdrop, types each message out character by character, waits for the next-message
 * input and shrinks away before popping itself off the mode stack. The constructor loads textures,
 * sizes the box for the longest message, starts a colour-grading fader and pauses audio;
 * ModeFinished resumes it. Update and Render alternate through myHasUpdatedFlag, so the state
 * machine advances at most once per rendered frame. Each state's update method draws the box and
 * returns true when the state should change, and Update switches state on that result.
 */
using System.Collections.Generic;
using Common;
using EuphoriaGame.TimedEffects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;

namespace EuphoriaGame.Modes
{
    class JournalMode : Mode
    {
        /// <summary>
        /// Seconds per typed character.
        /// </summary>
        private const float PrintingTime = 0.035f;
        private const float OpeningTime = 0.3f;
        private const float ClosingTime = 0.3f;

        /// <summary>
        /// Alpha scale for text and outline colours, e.g. 255 becomes 204.
        /// </summary>
        private const float TextAlphaFactor = 0.8f;

        /// <summary>
        /// States run Opening, Printing, Displaying, back to Printing for each further message,
        /// then Closing.
        /// </summary>
        enum BoxStates
        {
            Opening_State,
            Printing_State,
            Displaying_State,
            Closing_State
        }

        /// <summary>
        /// Static, so textures loaded by GetImageForName are shared by every JournalMode and kept
        /// for the program's life.
        /// </summary>
        static Dictionary<string, Texture2D> myImages = new Dictionary<string, Texture2D>();

        //Graphics
        private int lineSize = 45;
        /// <summary>
        /// Replaced in the constructor by a position centred on x = 960.
        /// </summary>
        private Vector2 StartPosition = new Vector2(240, 80);
        /// <summary>
        /// Shift from each row's position to where its text is drawn.
        /// </summary>
        private Vector2 textOffset = new Vector2(55, -105);

        Color myOutLineColor = Color.Black;
        Color myTextColor = Color.AntiqueWhite;

        //Data
        private PlayerIndex myPlayerIndex;
        /// <summary>
        /// Set by Update and cleared by Render, so Update does its work only once between renders.
        /// </summary>
        private bool myHasUpdatedFlag;
        private MessageBoxContent myMessageBoxContent;
        /// <summary>
        /// Index into myMessageBoxContent.myMessageList of the message being shown.
        /// </summary>
        private int myCurrentMessage;

        //States
        private BoxStates myState; // refers to an enum

        /// <summary>
        /// Full backdrop height in pixels, derived from myNrOfLines.
        /// </summary>
        private int myBoxSize;
        /// <summary>
        /// Row count of the longest message; every message is laid out in this many rows.
        /// </summary>
        private int myNrOfLines;

        //Textures
        Texture2D myTopSegment;
        Texture2D myBottomSegment;
        SpriteFont myMessageBoxFont;

        //FrameSpecific
        float myPrintingTime;
        float myOpeningTime;
        float myClosingTime;

        /// <summary>
        /// Typing cursor: characters shown so far of row myPrintedLine.
        /// </summary>
        int myPrintedCharacter;
        int myPrintedLine;

        public JournalMode(MessageBoxContent someContent, PlayerIndex aPlayerIndex)
        {
            Root.Instance.myTimedEffects.EventClear();
            // Initiate
            myOutLineColor.A = (byte)(myOutLineColor.A * TextAlphaFactor);
            myTextColor.A = (byte)(myTextColor.A * TextAlphaFactor);

            myCurrentMessage = 0;


            myMessageBoxContent = someContent;
            myPlayerIndex = aPlayerIndex;

            myState = BoxStates.Opening_State;

            // Finds the longest message by line count; with no messages biggest stays -1 and the
            // box height below comes out at 105.
            int biggest = -1;
            for (int i = 0; i < myMessageBoxContent.myMessageList.Count; i++)
            {
                if (myMessageBoxContent.myMessageList[i].myMessageList.Count > biggest)
                {
                    biggest = myMessageBoxContent.myMessageList[i].myMessageList.Count;
                }
            }
            myNrOfLines = biggest;
            myTopSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>(myMessageBoxContent.myHeadImage);
            myBottomSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>(@"gfx\gui\MessageScreen\Backdrop");
            myMessageBoxFont = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>(@"gfx\fonts\MessageBoxFont");
            Common.Root.Instance.AddGuiTexture(myTopSegment);
            Common.Root.Instance.AddGuiTexture(myBottomSegment);

            // Rows times 45 plus 150, e.g. 4 lines give 330 pixels.
            myBoxSize = myNrOfLines * lineSize + 150;

            Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, @"gfx\colorgradings\MessageBoxModeFilter", false));

            System.GC.Collect();
            myOpeningTime = 0f;
            myClosingTime = 0f;

            Root.Instance.myAudioManager.PlaySound("Dialog Starts");
            // Audio stays paused until ModeFinished resumes it.
            Root.Instance.myAudioManager.Pause();

            // Centres the top image horizontally on x = 960, e.g. a 700-pixel-wide image starts at
            // x = 610.
            StartPosition = new Vector2(960, 150) - new Vector2(myTopSegment.Width / 2, 0);
        }
        /// <summary>
        /// Loads a texture on its first request and registers it as a GUI texture once; later calls
        /// with the same name return the cached texture.
        /// </summary>
        Texture2D GetImageForName(string aName)
        {
            if (!myImages.ContainsKey(aName))
            {
                myImages.Add(aName, Nemesis3D.Core.Instance.myContent.Load<Texture2D>(aName));
                Common.Root.Instance.AddGuiTexture(myImages[aName]);
            }
            return myImages[aName];
        }

        /// <summary>
        /// Pops the mode stack and resumes the audio the constructor paused.
        /// </summary>
        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
            Root.Instance.myAudioManager.Resume();
        }

        /// <summary>
        /// Draws the scene, then clears myHasUpdatedFlag so the next Update call can advance the
        /// box.
        /// </summary>
        public void Render(Microsoft.Xna.Framework.GameTime gameTime)
        {
            float dt = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;
            Core.Instance.myLogicRenderer.RenderFrame(null, null, dt, RenderingType.NORMAL, CullingType.PORTALS);
            myHasUpdatedFlag = false;
        }

        /// <summary>
        /// Grows the backdrop from 0 to myBoxSize over OpeningTime and returns true once that time
        /// has passed; the typing cursor is reset every frame so printing starts at the first
        /// character.
        /// </summary>
        bool OpeningUpdate(float aElapsedTime)
        {
            myOpeningTime += aElapsedTime;

            myPrintingTime = 0;
            myPrintedLine = 0;
            myPrintedCharacter = 0;

            // Set start position
            Vector2 MessageBoxPos = StartPosition;
            // Backdrop starts 170 pixels above the bottom of the top image, so the two overlap.
            MessageBoxPos.Y += myTopSegment.Bounds.Height - 170;
            // For resizing the Bottom segment height:

            float temp = myBoxSize * (myOpeningTime / OpeningTime);
            // Height grows linearly, e.g. a 330 box after 0.15 s is 165; on the last frame elapsed
            // time can overshoot, so temp may slightly exceed myBoxSize.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(MessageBoxPos,
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(0, myBottomSegment.Height - temp), myBottomSegment, Color.White, 0);

            //Then we start rendering top image
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition,
                new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);


            return (myOpeningTime >= OpeningTime);
        }

        /// <summary>
        /// Draws the fully printed current message and its images and always returns true, so the
        /// change of message in Update depends only on the next-message input.
        /// </summary>
        bool DisplayingUpdate()
        {


            //Then we start rendering top image
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition,
                new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);


            Vector2 MessageBoxPos = StartPosition;
            MessageBoxPos.Y += myTopSegment.Bounds.Height;
            // startingMessageBoxPos marks the first text row; the backdrop alone is moved 170
            // pixels up.
            Vector2 startingMessageBoxPos = MessageBoxPos;

            // For resizing the Bottom segment height:

            MessageBoxPos.Y -= 170;
            float temp = myBoxSize;
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(MessageBoxPos,
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(0, myBottomSegment.Height - temp), myBottomSegment, Color.White, 0);

            MessageBoxPos = startingMessageBoxPos;

            // Every message uses myNrOfLines rows; rows past the current message's length draw
            // nothing but still advance the position.
            for (int i = 0; i < myNrOfLines; i++)
            {

                if (i < myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList.Count)
                {

                    // for weird background effect
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(12, -5) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                        myMessageBoxFont, myOutLineColor);


                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -3) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                        myMessageBoxFont, myOutLineColor);

                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -7) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                        myMessageBoxFont, myOutLineColor);

                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(8, -5) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                        myMessageBoxFont, myOutLineColor);

                    // Drawn last so the main text sits over the outline copies.
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -5) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                        myMessageBoxFont, myTextColor);
                }
                MessageBoxPos.Y += lineSize;

            }
            // Requests the button texture, which loads and caches it on first use; image is
            // reassigned for each entry below.
            Texture2D image = GetImageForName(@"gfx//Gui//ui//Buttons//AButtonImage");
            for (int i = 0; i < myMessageBoxContent.myMessageList[myCurrentMessage].myImageList.Count; i++)
            {
                image = GetImageForName(myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[i].myImageName);
                // Each image is placed relative to the first text row and tinted LightBlue.
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(startingMessageBoxPos + myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[i].myPosition,
                    new Vector2(image.Bounds.Width, image.Bounds.Height), image, Color.LightBlue);
            }
            return true;
        }

        /// <summary>
        /// Advances the typing cursor one character per PrintingTime, draws finished rows in full
        /// and the current row up to the cursor, and returns true when the last row is done or the
        /// next-message input is seen. The current row is read before the row count is checked, so
        /// each message needs at least one row.
        /// </summary>
        bool PrintingUpdate(float aElapsedTime)
        {

            bool output = false;
            myPrintingTime += aElapsedTime;

            // A loop, so a long frame can advance several characters, e.g. 0.1 s adds 2 characters
            // and leaves 0.03 s over.
            while (myPrintingTime > PrintingTime)
            {
                myPrintingTime -= PrintingTime;
                myPrintedCharacter++;

                // The counter must pass the row length before moving on, so a 2-character row
                // takes 3 ticks and the cursor never exceeds the length, which keeps Substring
                // below in range.
                if (myPrintedCharacter > myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[myPrintedLine].Length)
                {
                    myPrintedLine++;
                    myPrintedCharacter = 0;
                }

                // Past the last row: report done and keep the index on the last row so later
                // indexing stays valid.
                if (myPrintedLine >= myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList.Count)
                {
                    output = true;
                    myPrintedLine = myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList.Count - 1;
                }

            }

            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition,
                new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);


            Vector2 MessageBoxPos = StartPosition;
            MessageBoxPos.Y += myTopSegment.Bounds.Height;
            Vector2 startingMessageBoxPos = MessageBoxPos;

            // For resizing the Bottom segment height:

            MessageBoxPos.Y -= 170;
            float temp = myBoxSize;
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(MessageBoxPos,
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(0, myBottomSegment.Height - temp), myBottomSegment, Color.White, 0);

            //Then we start rendering top image
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition,
                new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);

            MessageBoxPos = startingMessageBoxPos;
            for (int i = 0; i < myNrOfLines; i++)
            {

                // Rows above the cursor are drawn whole, the cursor row up to myPrintedCharacter,
                // and rows below not at all.
                if (i <= myPrintedLine)
                {
                    if (i < myPrintedLine)
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -3) + textOffset,
                            myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                            myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(12, -5) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                        myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(8, -5) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                        myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -7) + textOffset,
                            myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                            myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -5) + textOffset,
                            myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i],
                            myMessageBoxFont, myTextColor);
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -3) + textOffset,
                            myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter),
                            myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(12, -5) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter),
                        myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(8, -5) + textOffset,
                        myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter),
                        myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -7) + textOffset,
                            myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter),
                            myMessageBoxFont, myOutLineColor);

                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(MessageBoxPos + new Vector2(10, -5) + textOffset,
                            myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter),
                            myMessageBoxFont, myTextColor);
                    }
                }


                MessageBoxPos.Y += lineSize;

            }
            // The input skips the typing; Update then switches to Displaying, which draws the full
            // message.
            if (Root.Instance.myInputManager.GetState().nextMessageCommand)
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                return true;
            }
            return output;
        }

        /// <summary>
        /// Shrinks the backdrop back to nothing and returns true after ClosingTime, forcing a
        /// garbage collection on that frame; the exit sound plays only on the first call, while
        /// myClosingTime is still 0.
        /// </summary>
        bool ClosingUpdate(float aElapsedTime)
        {
            if (myClosingTime == 0f)
                Root.Instance.myAudioManager.PlaySound("Dialog Exits");
            // Lets close the window baby 
            myClosingTime += aElapsedTime;

            myPrintingTime = 0;
            myPrintedLine = 0;
            myPrintedCharacter = 0;

            // Set start position
            Vector2 MessageBoxPos = StartPosition;
            MessageBoxPos.Y += myTopSegment.Bounds.Height - 170;
            // For resizing the Bottom segment height:

            float temp = myBoxSize * (1.0f - (myClosingTime / OpeningTime));
            // Divides by OpeningTime, and both constants are 0.3 s, so the height reaches 0 as
            // ClosingTime ends, e.g. a 330 box at 0.1 s is 220.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(MessageBoxPos,
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(myBottomSegment.Width, temp),
            new Vector2(0, myBottomSegment.Height - temp), myBottomSegment, Color.White, 0);

            //Then we start rendering top image
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition,
                new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);

            if (myClosingTime < ClosingTime)
            {
                return false;
            }
            System.GC.Collect();
            return true;
        }

        /// <summary>
        /// Steps the state machine once per render: reads input with the mouse reset, runs the
        /// current state's update, which also draws, switches state on its result, then updates
        /// timed effects and outputs game objects for rendering.
        /// </summary>
        public void Update(Microsoft.Xna.Framework.GameTime gameTime)
        {
            if (!myHasUpdatedFlag)
            {
                // Passing true hides the cursor and recentres the mouse while the box is open.
                Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, true);

                bool closedFlag = false;

                float elapsedTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;
                switch (myState)
                {
                    case BoxStates.Opening_State:
                        if (OpeningUpdate(elapsedTime))
                        {
                            myState = BoxStates.Printing_State;
                        }
                        break;
                    case BoxStates.Displaying_State:
                        if (DisplayingUpdate())
                        {
                            if (Root.Instance.myInputManager.GetState().nextMessageCommand)
                            {
                                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                                // Moves to the next message; Printing restarts with a fresh cursor
                                // while messages remain, otherwise Closing begins.
                                myCurrentMessage++;
                                if (myCurrentMessage < myMessageBoxContent.myMessageList.Count)
                                {
                                    myState = BoxStates.Printing_State;
                                    myPrintedLine = 0;
                                    myPrintedCharacter = 0;
                                }
                                else
                                {
                                    myState = BoxStates.Closing_State;
                                }
                            }
                        }
                        break;
                    case BoxStates.Printing_State:
                        if (PrintingUpdate(elapsedTime))
                        {
                            myState = BoxStates.Displaying_State;
                        }
                        break;
                    case BoxStates.Closing_State:
                        if (ClosingUpdate(elapsedTime))
                        {
                            Root.Instance.myTimedEffects.Add(new ToneMappingFader(0.5f, @"gfx\Colorgradings\MessageBoxModeFilter", true));
                            // The rest of this Update still runs after the pop, so timed effects
                            // and game objects get one more update from here.
                            ModeFinished();
                            closedFlag = true;
                        }
                        break;
                }

                Root.Instance.myTimedEffects.Update(elapsedTime);

                Root.Instance.myGameObjects.OutputForRender();

                myHasUpdatedFlag = true;
            }
        }

    }
}
