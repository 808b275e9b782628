/*
 * Modal message box pushed on the mode stack. It shows a list of messages, each made of text lines
 * and images, inside a box that grows open, types its text one character at a time, waits for the
 * next-message input and then shrinks closed. Update runs a state machine Opening → Printing →
 * Displaying → Printing for the next message, or Closing after the last. Each state helper both
 * advances its timer and draws the box for that frame. myHasUpdatedFlag lets Update run at most
 * once per Render, and Render clears it. The constructor pauses audio and clears timed events, and
 * ModeFinished pops the mode and resumes audio.
 */
using System;
    using System.Collections.Generic;
    using System.Linq;
    using EuphoriaGame;
    using EuphoriaGame.Input;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    using Common;

    namespace EuphoriaGame.Modes
    {
        class MessageBoxMode : Mode
        {
            /// <summary>
            /// Values follow the order the box moves through; only Displaying can go back to
            /// Printing.
            /// </summary>
            enum BoxStates
            {
                Opening_State = 0,
                Printing_State,
                Displaying_State,
                Closing_State,
            }
            PlayerIndex myPlayerIndex;
            /// <summary>
            /// Set at the end of Update and cleared by Render, so a second Update before the next
            /// Render returns at once.
            /// </summary>
            bool myHasUpdatedFlag;

            MessageBoxContent myMessageBoxContent;

            /// <summary>
            /// Index of the message being shown; advanced in the Displaying state and compared with
            /// the message count to decide on closing.
            /// </summary>
            int myCurrentMessage;

            BoxStates myState;

            /// <summary>
            /// Backdrop height in pixels, myNrOfLines * lineSize + 150: three lines at 45 give 285.
            /// </summary>
            int myBoxSize;
            /// <summary>
            /// Largest line count over all messages, so the box keeps one height for every message
            /// in the list.
            /// </summary>
            int myNrOfLines;
            /// <summary>
            /// Placeholder only; the constructor replaces it with a position centred on the top
            /// texture.
            /// </summary>
            Vector2 StartPosition = new Vector2(240, 80);
            /// <summary>
            /// The constructor overrides this to 45, which is the spacing actually used.
            /// </summary>
            int lineSize = 27;

            /// <summary>
            /// Added to every text position; each line is drawn at pos + (10, -5) + this offset.
            /// </summary>
            Vector2 textOffset = new Vector2(55, -105);
            
            /// <summary>
            /// Both colours get their alpha scaled by TextAlphaFactor in the constructor, 255 * 0.8
            /// → 204.
            /// </summary>
            Color myOutLineColor = Color.Black;
            Color myTextColor = Color.AntiqueWhite;

	        Texture2D myTopSegment;
            Texture2D myBottomSegment;

            SpriteFont myMessageBoxFont;

            /// <summary>
            /// Seconds per typed character.
            /// </summary>
            const float PrintingTime = 0.035f;
            float myPrintingTime;

            /// <summary>
            /// Opening and closing times are in seconds and set the grow and shrink speed of the
            /// backdrop.
            /// </summary>
            const float OpeningTime = 0.3f;
            float myOpeningTime;

            const float ClosingTime = 0.3f;
            float myClosingTime;

            const float TextAlphaFactor = 0.8f;

            /// <summary>
            /// Typing cursor: lines before myPrintedLine are drawn whole, and line myPrintedLine
            /// only up to myPrintedCharacter characters.
            /// </summary>
            int myPrintedCharacter;
            int myPrintedLine;
            private bool myIsInTimeEditMode;

            /// <summary>
            /// True until the first Update, which uses it to start the colour grading fade exactly
            /// once.
            /// </summary>
            bool myFirst = true;
            /// <summary>
            /// Static, so textures are shared across every message box; each name is loaded and
            /// registered as a GUI texture only on first request.
            /// </summary>
            private static Dictionary<string, Texture2D> myImages = new Dictionary<string, Texture2D>();

            private Texture2D GetImageForName(string aName)
            {
                if (!myImages.ContainsKey(aName))
                {
                    myImages.Add(aName, Nemesis3D.Core.Instance.myContent.Load<Texture2D>(aName));
                    Common.Root.Instance.AddGuiTexture(myImages[aName]);
                }

                return myImages[aName];
            }



            
            //---------------------------------------------------
            // Constructor / Destructor
            //---------------------------------------------------
            public MessageBoxMode(MessageBoxContent someContent, PlayerIndex aPlayerIndex, bool aIsInTimeEditMode)
            {
                // Clears pending timed events before the box takes over.
                Root.Instance.myTimedEffects.EventClear();

                myIsInTimeEditMode = aIsInTimeEditMode;
                // The byte alpha is multiplied as a float and truncated back to a byte.
                myOutLineColor.A = (byte)(myOutLineColor.A * TextAlphaFactor);
                myTextColor.A = (byte)(myTextColor.A * TextAlphaFactor);

                myCurrentMessage = 0;

                myMessageBoxContent = someContent;
                myPlayerIndex = aPlayerIndex;

                myState = BoxStates.Opening_State;

                // Starting at -1 lets the first message's line count win the comparison; with no
                // messages it stays -1.
                myNrOfLines = -1;
                for (int i = 0; i < myMessageBoxContent.myMessageList.Count; i++)
                {
                    if (myMessageBoxContent.myMessageList[i].myMessageList.Count > myNrOfLines)
                    {
                        myNrOfLines = myMessageBoxContent.myMessageList[i].myMessageList.Count;
                    }
                }

                // Picks the header texture from the content's head image name; any name not
                // matched here falls back to the default "Top" texture.
                if (someContent.myHeadImage == "grey")
                {
                    myTopSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx" + @"\gui\MessageScreen\" + "GreyCopy");
                    
                }
                else if (someContent.myHeadImage == "gfx" + @"\gui\MessageScreen" + "/oldgeneraltop")
                {
                    myTopSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx" + @"\gui\MessageScreen\" + "OldGeneralTop");
                    
                }
                else if (someContent.myHeadImage == "RFID")
                {
                    myTopSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx" + @"\gui\MessageScreen\" + "JournalTopImprint");
                }
                else if (someContent.myHeadImage == "AUTONAV")
                {
                    myTopSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx" + @"\gui\MessageScreen\" + "JournalTopAutoNav");
                }
                else
                {
                    myTopSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx" + @"\gui\MessageScreen\" + "Top");
                    
                }
               
                myBottomSegment = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("gfx" + @"\gui\MessageScreen\" + "Backdrop");
                
                myMessageBoxFont = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>("gfx" + @"\fonts\" + "MessageBoxFont");

                // Registers both segments as GUI textures, as GetImageForName does for images.
                Common.Root.Instance.AddGuiTexture(myTopSegment);
                Common.Root.Instance.AddGuiTexture(myBottomSegment);
                
                lineSize = 45;
                // Computed after lineSize is set to 45 so the height uses the final spacing.
                myBoxSize = myNrOfLines * lineSize + 150;
                // Forces a collection after the content loads above.
                GC.Collect();

    

              
                myOpeningTime = 0.0f;
                myClosingTime = 0.0f;

                // The opening sound is started before Pause; ModeFinished calls Resume.
                Root.Instance.myAudioManager.PlaySound("Dialog Starts");
                Root.Instance.myAudioManager.Pause();

                // Centres the top texture on a 1920-pixel-wide layout at y 150: a 1000-pixel-wide
                // top gives x = 960 - 500 = 460.
                StartPosition = new Vector2(1920 / 2, 150) - new Vector2(myTopSegment.Width / 2, 0);
            }
            
            /// <summary>
            /// Called from the Closing state once the shrink finishes; pops this mode off the
            /// stack.
            /// </summary>
            public void ModeFinished()
            {
                Root.Instance.myModeStack.Pop();
                Root.Instance.myAudioManager.Resume();
            }




            //---------------------------------------------------
            // Update Functions
            //---------------------------------------------------
            public void Render(GameTime gameTime)
            {
                // Converts milliseconds to seconds for the renderer, which draws the scene behind
                // the box.
                float elapsedtime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

                Nemesis3D.Core.Instance.myLogicRenderer.RenderFrame(null, null, elapsedtime, Nemesis3D.RenderingType.NORMAL, Nemesis3D.CullingType.PORTALS);
                // Cleared only after a frame is drawn, so the next Update is allowed to run.
                myHasUpdatedFlag = false;
            }

            /// <summary>
            /// Grows the backdrop over OpeningTime and returns true once it is fully open. The
            /// typing cursor is reset on every frame so Printing starts from the first character.
            /// </summary>
            private bool OpeningUpdate(float aElapsedTime)
            {
                myOpeningTime += aElapsedTime;

                myPrintingTime = 0.0f;
                myPrintedLine = 0;
                myPrintedCharacter = 0;

                
                Vector2 pos = StartPosition;
                // The backdrop starts 170 pixels above the bottom of the top segment, as in the
                // other states, so the two overlap.
                pos.Y += myTopSegment.Bounds.Height - 170;
                // Height grows linearly: with myBoxSize 285, at 0.15 s it is 142.5. The source
                // offset of Height - size takes the bottom part of the backdrop texture.
                float size = myBoxSize * (myOpeningTime / (OpeningTime));
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(pos, new Vector2(myBottomSegment.Width, size), new Vector2(this.myBottomSegment.Width, size), new Vector2(0.0f, this.myBottomSegment.Height - size), myBottomSegment, Color.White, 0);

                // Drawn after the backdrop so the header sits on top of it.
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition, new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), new Vector2(myTopSegment.Bounds.Width, -myTopSegment.Bounds.Height), new Vector2(0, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);

                if (myOpeningTime < OpeningTime)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Draws the full box with every line and image of the current message, and always
            /// returns true; Update then waits for the next-message input.
            /// </summary>
            private bool DisplayingUpdate()
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition, new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), new Vector2(myTopSegment.Bounds.Width, -myTopSegment.Bounds.Height), new Vector2(0, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);

                Vector2 pos = StartPosition;
                pos.Y += myTopSegment.Bounds.Height;
                Vector2 contentPos = pos;

                pos.Y -= 170;

                float size = myBoxSize ;
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(pos, new Vector2(myBottomSegment.Width, size), new Vector2(this.myBottomSegment.Width, size), new Vector2(0.0f, this.myBottomSegment.Height - size), myBottomSegment, Color.White, 0);
                

                pos = contentPos;
                Vector2 outlineOffset;
                // Loops to myNrOfLines so rows keep their place; a message with fewer lines leaves
                // its remaining rows blank but still advances pos.
                for (int i = 0; i < myNrOfLines; i++)
                {
                    if (i < myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList.Count)
                    {
                        // Four copies in the outline colour at ±2-pixel offsets around (10, -5),
                        // then one in the text colour at (10, -5), draw each line with an outline.
                        outlineOffset =  (pos + new Vector2(12, -5) + textOffset);
                        Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);
                        
                        outlineOffset = (pos + new Vector2(10, -3) + textOffset);
                        Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);

                        outlineOffset = (pos + new Vector2(10, -7) + textOffset);
                        Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);

                        outlineOffset = (pos + new Vector2(8, -5) + textOffset);
                        Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);

                        Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(pos + new Vector2(10, -5) + textOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myTextColor);
                    }
                    pos.Y += lineSize;
                }

                Texture2D img = GetImageForName(@"gfx" + @"\gui\ui\buttons\" + "AButtonImage");
                // Images are centred on contentPos plus their stored position.
                for (int i = 0; i < myMessageBoxContent.myMessageList[myCurrentMessage].myImageList.Count; i++)
                {
                    img = GetImageForName(myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[i].myImageName);
                    Vector2 imgSize = new Vector2(img.Bounds.Width, img.Bounds.Height);
                    Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(contentPos + myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[i].myPosition  - imgSize / 2, imgSize, img, Color.White);
                }

                return true;
            }

            /// <summary>
            /// Advances the typing cursor by elapsed time and draws the partly typed message. It
            /// returns true when every line is typed or when the next-message input is pressed,
            /// which skips the rest of the typing.
            /// </summary>
            private bool PrintingUpdate(float aElapsedTime)
            {
                

                bool bRetur = false;
                myPrintingTime += aElapsedTime;

                // A long frame types several characters: 0.1 s gives two ticks of 0.035 with 0.03
                // s carried over.
                while (myPrintingTime > PrintingTime)
                {

                    myPrintingTime -= PrintingTime;

                    myPrintedCharacter++;
                    // The cursor must pass the line length by one before moving on, which adds one
                    // tick of pause at each line end; an empty line takes exactly one tick.
                    if (myPrintedCharacter > myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[myPrintedLine].Length)
                    {
                        myPrintedLine++;
                        myPrintedCharacter = 0;
                    }

                    // Past the last line, the line index is clamped to the last one and completion
                    // is reported, which keeps the indexing below in range.
                    if (myPrintedLine >= myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList.Count)
                    {
                        bRetur = true;
                        myPrintedLine = myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList.Count - 1;
                    }
                }

                
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition, new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), new Vector2(myTopSegment.Bounds.Width, -myTopSegment.Bounds.Height), new Vector2(0, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);

                Vector2 pos = StartPosition;
                pos.Y += myTopSegment.Bounds.Height;
                Vector2 contentPos = pos;
                
                pos.Y -= 170;
                float size = myBoxSize;
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(pos, new Vector2(myBottomSegment.Width, size), new Vector2(this.myBottomSegment.Width, size), new Vector2(0.0f, this.myBottomSegment.Height - size), myBottomSegment, Color.White, 0);

                // Drawn again after the backdrop so the header ends up in front of it.
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition, new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), new Vector2(myTopSegment.Bounds.Width, -myTopSegment.Bounds.Height), new Vector2(0, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);
                
                pos = contentPos;
                for (int i = 0; i < myNrOfLines; i++)
                {
                    Vector2 outlineOffset;
                    // Lines after the cursor line are not drawn. Substring stays in range because
                    // myPrintedCharacter is reset whenever it exceeds the line length.
                    if (i <= myPrintedLine)
                    {
                        if (i < myPrintedLine)
                        {
                            outlineOffset = (pos + new Vector2(10, -3) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);

                            outlineOffset = (pos + new Vector2(12, -5) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);

                            outlineOffset = (pos + new Vector2(8, -5) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);

                            outlineOffset = (pos + new Vector2(10, -7) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myOutLineColor);

                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(pos + new Vector2(10, -5) + textOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i], myMessageBoxFont, myTextColor);
                        }
                        else
                        {
                            outlineOffset = (pos + new Vector2(10, -3) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter), myMessageBoxFont, myOutLineColor);

                            outlineOffset = (pos + new Vector2(12, -5) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter), myMessageBoxFont, myOutLineColor);

                            outlineOffset = (pos + new Vector2(8, -5) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter), myMessageBoxFont, myOutLineColor);

                            outlineOffset = (pos + new Vector2(10, -7) + textOffset);
                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(outlineOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter), myMessageBoxFont, myOutLineColor);

                            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(pos + new Vector2(10, -5) + textOffset, myMessageBoxContent.myMessageList[myCurrentMessage].myMessageList[i].Substring(0, myPrintedCharacter), myMessageBoxFont, myTextColor);
                        }
                    }


                    pos.Y += lineSize;
                    // Images appear as typing reaches them. With pos already one row lower, the
                    // text y is contentPos.Y + 45i - 65, so an image at y 100 shows once the
                    // cursor reaches row 4 (180 - 65 = 115 > 100).
                    if (i <= myPrintedLine)
                    {
                        for (int j = 0; j < myMessageBoxContent.myMessageList[myCurrentMessage].myImageList.Count; j++)
                        {
                            if ((pos + new Vector2(10, -5) + textOffset).Y > myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[j].myPosition.Y + contentPos.Y)
                            {
                                if (i == myPrintedLine)
                                {
                                    Texture2D img = GetImageForName(myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[j].myImageName);
                                    Vector2 imgSize = new Vector2(img.Bounds.Width, img.Bounds.Height);
                                    Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(contentPos + myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[j].myPosition - imgSize / 2f, imgSize, img, Color.White);
                                }
                                else
                                {
                                    Texture2D img = GetImageForName(myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[j].myImageName);
                                    Vector2 imgSize = new Vector2(img.Bounds.Width, img.Bounds.Height);
                                    Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(contentPos + myMessageBoxContent.myMessageList[myCurrentMessage].myImageList[j].myPosition - imgSize / 2f , imgSize, img, Color.White);
                                }
                            }
                        }
                    }
                }

                // Pressing next while text is typing jumps straight to Displaying with the full
                // message.
                if (Root.Instance.myInputManager.GetState().nextMessageCommand)
                {
                    Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                    return true;
                }

                return bRetur;
            }

            /// <summary>
            /// Shrinks the backdrop over ClosingTime, reverse of OpeningUpdate, and returns true
            /// when it is gone.
            /// </summary>
            private bool ClosingUpdate(float aElapsedTime)
            {
                // Closing time is still 0 only on the first closing frame, so the exit sound plays
                // once.
                if (myClosingTime == 0.0f)
                    Root.Instance.myAudioManager.PlaySound("Dialog Exits");

                myClosingTime += aElapsedTime;

                myPrintingTime = 0.0f;
                myPrintedLine = 0;
                myPrintedCharacter = 0;
                
                Vector2 pos = StartPosition;
                pos.Y += myTopSegment.Bounds.Height - 170;
                // Height shrinks linearly: at 0.15 s of 0.3 it is half of myBoxSize.
                float size =  myBoxSize * (1 - (myClosingTime / (ClosingTime)));
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(pos, new Vector2(myBottomSegment.Width, size), new Vector2(this.myBottomSegment.Width, size), new Vector2(0.0f, this.myBottomSegment.Height - size), myBottomSegment, Color.White, 0);

                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(StartPosition, new Vector2(myTopSegment.Bounds.Width, myTopSegment.Bounds.Height), new Vector2(myTopSegment.Bounds.Width, -myTopSegment.Bounds.Height), new Vector2(0, myTopSegment.Bounds.Height), myTopSegment, Color.White, 0);

                if (myClosingTime < ClosingTime)
                {
                    return false;
                }

                GC.Collect();
                return true;
            }

            /// <summary>
            /// Runs one step of the state machine, then updates timed effects, game objects and the
            /// GUI. Only one state helper runs per call.
            /// </summary>
            public void Update(GameTime gameTime)
            {

                
                if (myHasUpdatedFlag)
                {
                    return;
                }
                


                // Input is updated before the states run so GetState reflects this frame.
                Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, true);
                if (myFirst)
                {
                    myFirst = false;
                    if (!myIsInTimeEditMode)
                    {
                        // The fade is added with false here and with true when closing; time edit
                        // mode skips both.
                        Root.Instance.myTimedEffects.Add(new EuphoriaGame.TimedEffects.ToneMappingFader(0.5f, "gfx\\Colorgradings\\MessageBoxModeFilter", false));
                    }
                }

                bool amIFinished = false;

                // Elapsed time in seconds, used for every timer in the states.
                float elapsedtime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

                switch (myState)
                {
                    case BoxStates.Opening_State:
                        {
                            if (OpeningUpdate(elapsedtime))
                            {
                                myState = BoxStates.Printing_State;
                            }
                        } break;

                    case BoxStates.Printing_State:
                        {
                            if (PrintingUpdate(elapsedtime))
                            {
                                myState = BoxStates.Displaying_State;
                            }
                        } break;

                    case BoxStates.Displaying_State:
                        {

                            if (DisplayingUpdate())
                            {
                                // The box stays in Displaying until the next-message input; each
                                // press shows the next message or closes the box after the last
                                // one.
                                if (Root.Instance.myInputManager.GetState().nextMessageCommand)
                                {
                                    Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                                    myCurrentMessage++;

                                    if (myCurrentMessage < myMessageBoxContent.myMessageList.Count)
                                    {
                                        // The cursor is reset so the next message types from its
                                        // start.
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
                        } break;

                    case BoxStates.Closing_State:
                        {
                            if (ClosingUpdate(elapsedtime))
                            {
                                if (!myIsInTimeEditMode)
                                {
                                    Root.Instance.myTimedEffects.Add(new EuphoriaGame.TimedEffects.ToneMappingFader(0.5f, "gfx\\Colorgradings\\MessageBoxModeFilter", true));
                                }
                                // ModeFinished pops this mode right after the closing fade is
                                // queued.
                                ModeFinished();
                                amIFinished = true;
                            }
                        } break;

                }
                // Keeps running while the box is open, which drives the colour grading fade queued
                // above.
                Root.Instance.myTimedEffects.Update(elapsedtime);
                Root.Instance.myGameObjects.OutputForRender();
                Root.Instance.myGuiManager.Update(elapsedtime);



                myHasUpdatedFlag = true;
            }

        }
    }
