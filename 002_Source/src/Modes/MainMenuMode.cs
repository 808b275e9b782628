/*
 * Runs the front-end main menu as a mode on the root mode stack. Update does its work once per
 * Render and moves through three phases by time. First it enters, for one second, while buttons
 * slide in as timed effects and the screen fades up. Then it displays, while D-pad and mouse move
 * a selection whose background and button art cross-fade. Finally it closes after a selection:
 * buttons slide out, the screen fades down, and the menu replaces itself with a fresh copy under
 * the chosen mode. The button list and every index into it shift by one when a campaign is in
 * progress, because a continue button comes first.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using EuphoriaGame;
using EuphoriaGame.Input;
using EuphoriaGame.Player;
using EuphoriaGame.TimedEffects;
using EuphoriaGame.GameObjects;

namespace EuphoriaGame.Modes
{
    /// <summary>
    /// One menu button: plain and mouse-over images drawn at myPosition, with a hit box sized from
    /// the plain image; both images go to AddGuiTexture on construction.
    /// </summary>
    class ButtonInfo
    {

        public Vector2 myPosition;
        public Vector2 mySize;
        public Texture2D myImage;
        public Texture2D myMouseOverImage;


        public ButtonInfo(Texture2D aImage, Texture2D aMouseOverImage, Vector2 aPosition)
        {
            myPosition = aPosition;
            myImage = aImage;
            myMouseOverImage = aMouseOverImage;
            mySize = new Vector2(myImage.Width, myImage.Height);
            Common.Root.Instance.AddGuiTexture(myImage);
            Common.Root.Instance.AddGuiTexture(myMouseOverImage);
        }
    }

    class MainMenuMode : Mode
    {
        /// <summary>
        /// Set in Update and cleared in Render, so extra Update calls between renders only poll
        /// input.
        /// </summary>
        private bool myHasUpdatedFlag = false;
        private Player.Player myCurrentPlayer = null;
        private Color myFadeInColor = Color.Black;
        private Color myBackGroundFadeInColor = Color.Black;
        /// <summary>
        /// Seconds since construction; below myAniamtionTime the menu is still entering.
        /// </summary>
        private float myElapsedTime = 0f;
        private float myColorFadeInTime = 0.5f;
        private float myAniamtionTime = 1f;
        /// <summary>
        /// Seconds since the selection last changed, driving both cross-fades; starting at 1, past
        /// the 0.5 s a fade takes, means nothing fades at start.
        /// </summary>
        private float myFadeTime = 1f;
        private float myBackGroundFadeTime = 0.25f;
        private float myTextFadeTime = 0.2f;
        /// <summary>
        /// Indexed by button: Update draws myBackGrounds[mySelectedButton], so six slots cover the
        /// layout with continue.
        /// </summary>
        private Texture2D[] myBackGrounds = new Texture2D[6];
        private SpriteFont myFont = null;
        private Texture2D myOverLay = null;
        private Texture2D myLogo = null;
        private ButtonInfo[] myButtons = new ButtonInfo[6];
        /// <summary>
        /// Five or six depending on the continue button; loops and selection wrap use this, not the
        /// array length.
        /// </summary>
        private int myButtonCount = 5;
        private Color myTextColor = new Color();
        /// <summary>
        /// Guards the one-time effect setup in EnteringUpdate and ClosingUpdate; cleared on
        /// selection so closing can build its own.
        /// </summary>
        private bool myIsAnimated = false;
        private bool myIsClosingFlag = false;

        private int mySelectedButton = 0;
        /// <summary>
        /// Previous selection, whose background and art fade out while the new one fades in.
        /// </summary>
        private int myOldButton = 0;
        /// <summary>
        /// Seconds since a selection was made; the closing phase ends once this exceeds
        /// myAniamtionTime.
        /// </summary>
        private float myClosingTime = 0f;

        /// <summary>
        /// Last mouse state acted on; hover is re-tested only when the vertical position differs
        /// from it.
        /// </summary>
        private MouseState myLastMouseState;



        public void ModeFinished()
        {
            Root.Instance.myModeStack.Pop();
        }

        /// <summary>
        /// Rebuilds the buttons as the constructor does, re-reading campaign state; selection,
        /// timers and flags are left unchanged.
        /// </summary>
        public void Reset()
        {


            int iterator = 0;

            // A progression other than −1 adds continue at index 0 and pushes every other button
            // down one index.
            if (Root.Instance.myGameState.myCampaignProgression != -1)
            {
                myButtonCount = 6;
                // The index's iterator++ runs before the position expression, so button k lands at
                // Y = 105 + 80k: 105, 185, 265, and so on.
                myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//continue_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//continue_icon_mouseover"), new Vector2(86, 105 + 80 * iterator - 80));
            }
            else
            {
                myButtonCount = 5;
            }
            
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//start_game_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//start_game_icon_mouseover"), new Vector2(86, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//level_select_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//level_select_icon_mouseover"), new Vector2(88, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//options_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//options_icon_mouseover"), new Vector2(88, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//credits_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen/credits_icon_mouseover"), new Vector2(89, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//exit_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//exit_icon_mouseover"), new Vector2(91, 105 + 80 * iterator - 80));

        }

        /// <summary>
        /// Clears pending timed events, loads font, backgrounds, overlay and logo, then builds the
        /// button list.
        /// </summary>
        public MainMenuMode(ContentManager aContent) 
        {

            Root.Instance.myTimedEffects.EventClear();
            myCurrentPlayer = Root.Instance.myPlayerHandler.GetCurrentPlayer();
            

            myFont = aContent.Load<SpriteFont>("gfx//fonts//MainMenuFont");
            myBackGrounds[0] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//BackGrounds//BackGround01");
            myBackGrounds[1] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//BackGrounds//BackGround02");
            myBackGrounds[2] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//BackGrounds//BackGround03");
            myBackGrounds[3] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//BackGrounds//BackGround04");
            // Slots 4 and 5 reuse the first two images so the fifth and sixth indexes still have a
            // background.
            myBackGrounds[4] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//BackGrounds//BackGround01");
            myBackGrounds[5] = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//BackGrounds//BackGround02");
            myOverLay = Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//bg_half");
            myLogo = Core.Instance.myContent.Load<Texture2D>("gfx//logo_temporality_1200");
            Common.Root.Instance.AddGuiTexture(myOverLay);

            int iterator = 0;

            if (Root.Instance.myGameState.myCampaignProgression != -1)
            {
                myButtonCount = 6;
                myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//continue_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//continue_icon_mouseover"), new Vector2(86, 105 + 80 * iterator - 80));
            }
            else
            {
                myButtonCount = 5;
            }

            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//start_game_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//start_game_icon_mouseover"), new Vector2(86, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//level_select_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//level_select_icon_mouseover"), new Vector2(88, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//options_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//options_icon_mouseover"), new Vector2(88, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//credits_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen/credits_icon_mouseover"), new Vector2(89, 105 + 80 * iterator - 80));
            myButtons[iterator++] = new ButtonInfo(Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//exit_icon"), Core.Instance.myContent.Load<Texture2D>("gfx/gui//Frontend//MainScreen//exit_icon_mouseover"), new Vector2(91, 105 + 80 * iterator - 80));

            Common.Root.Instance.AddGuiTexture(myBackGrounds[0]);
            Common.Root.Instance.AddGuiTexture(myBackGrounds[1]);
            Common.Root.Instance.AddGuiTexture(myBackGrounds[2]);
            Common.Root.Instance.AddGuiTexture(myBackGrounds[3]);
            Common.Root.Instance.AddGuiTexture(myBackGrounds[4]);


            myTextColor.R = 77;
            myTextColor.G = 211;
            myTextColor.B = 255;
            myTextColor.A = 255;
            // Seeded so the first displaying frame reacts only if the pointer moved vertically
            // since construction.
            myLastMouseState = Mouse.GetState();
           
        }

        /// <summary>
        /// Selection input and button drawing for the displaying phase; Update calls it only after
        /// the entering second and before a selection.
        /// </summary>
        public void DisplayingUpdate()
        {
            InputState myInputState = Root.Instance.myInputManager.GetState();
            MouseState mouseState = Mouse.GetState();

            if (Root.Instance.myDPADHandler.UpPressed())
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                myOldButton = mySelectedButton;
                // Adding myButtonCount keeps the index non-negative: with 5 buttons, up from 0
                // gives (0 − 1 + 5) % 5 = 4.
                mySelectedButton = (mySelectedButton - 1 + myButtonCount) % myButtonCount;                
                myFadeTime = 0;
            }

            if(Root.Instance.myDPADHandler.DownPressed())
            {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                myOldButton = mySelectedButton;
                // With 5 buttons, down from 4 gives (4 + 1 + 5) % 5 = 0.
                mySelectedButton = (mySelectedButton + 1 + myButtonCount) % myButtonCount;                
                myFadeTime = 0;
            }
            if (myLastMouseState.Y != mouseState.Y)
            {
                // Converted to native resolution so the pointer compares with button positions.
                Vector2 mousePosition = Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(new Vector2(mouseState.X, mouseState.Y));
                for (int iterator = 0; iterator < myButtonCount; iterator++)
                {
                    Rectangle TestSquare = new Rectangle((int)myButtons[iterator].myPosition.X, (int)myButtons[iterator].myPosition.Y, (int)myButtons[iterator].mySize.X, (int)myButtons[iterator].mySize.Y );
                    if (TestSquare.Contains((int)mousePosition.X,(int) mousePosition.Y))
                    {
                        // With myBackGroundFadeTime 0.25, the old background darkens over 0–0.25 s
                        // and the new one brightens over 0.25–0.5 s; past 0.5 a new hover restarts
                        // the fade.
                        if (myFadeTime > myBackGroundFadeTime * 2)
                        {
                            if (iterator != mySelectedButton)
                            {
                                myFadeTime = 0f;
                                myOldButton = mySelectedButton;
                            }
                            mySelectedButton= iterator;
                        }
                        else if (myFadeTime < myBackGroundFadeTime)
                        {
                            mySelectedButton = iterator;
                        }
                        else
                        {
                            if (iterator != mySelectedButton)
                            {
                                // Mirroring keeps brightness |t − 0.25| / 0.25 unchanged: 0.3
                                // becomes 0.2, both giving 0.2, so there is no jump.
                                myFadeTime = myBackGroundFadeTime * 2 - myFadeTime;
                                myOldButton = mySelectedButton;
                            }
                            mySelectedButton = iterator;
                        }                     
                    }
                }
                // Stored only when Y changed, so a purely horizontal move is never acted on.
                myLastMouseState = mouseState;
            }
            for (int iterator = 0 ; iterator < myButtonCount ; iterator++)
            {
                if (mySelectedButton == iterator)
                {
                    // With myTextFadeTime 0.2, mouse-over art fades in and plain art out between
                    // 0.2 and 0.4 s, after the old button's fade; Lerp is not clamped, so the
                    // amount runs below 0 before and above 1 after.
                    Vector4 MouseOverColor = Vector4.Lerp(new Vector4(0f, 0f, 0f, 0f), new Vector4(1f, 1f, 1f, 1f), (myFadeTime - myTextFadeTime) / myTextFadeTime );
                    Vector4 TempColor1 = Vector4.Lerp(new Vector4(1f, 1f, 1f, 1f), new Vector4(0f, 0f, 0f, 0f), (myFadeTime - myTextFadeTime) / myTextFadeTime );
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myButtons[iterator].myPosition, myButtons[iterator].myImage, new Color(TempColor1));
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myButtons[iterator].myPosition, myButtons[iterator].myMouseOverImage, new Color(MouseOverColor));
                }
                else if (myOldButton == iterator)
                {
                    // The previous button reverses the blend over the first 0.2 s: plain art back
                    // in, mouse-over art out.
                    Vector4 OldSelectedColor = Vector4.Lerp(new Vector4(0f, 0f, 0f, 0f), new Vector4(1f, 1f, 1f, 1f), myFadeTime / myTextFadeTime);
                    Vector4 TempColor2 = Vector4.Lerp(new Vector4(1f, 1f, 1f, 1f), new Vector4(0f, 0f, 0f, 0f), myFadeTime / myTextFadeTime);
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myButtons[iterator].myPosition, myButtons[iterator].myImage, new Color(OldSelectedColor));
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myButtons[iterator].myPosition, myButtons[iterator].myMouseOverImage, new Color(TempColor2));
                }
                else
                {
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myButtons[iterator].myPosition, myButtons[iterator].myImage, Color.White);
                }
            }

            // Starts the closing phase; clearing myIsAnimated lets ClosingUpdate set up its
            // slide-out once, and the mode switch happens there.
            if (myInputState.selectItemInMenu)
             {
                Root.Instance.myAudioManager.PlaySound("PlayerInputSound");
                myIsClosingFlag = true;
                myIsAnimated = false;
                // curButton ends at the credits index, 3 without continue and 4 with it; choosing
                // credits changes the song.
                int curButton = 0;
                if (Root.Instance.myGameState.myCampaignProgression != -1)
                {
                    curButton++;
                }
                curButton += 3;
                if (mySelectedButton == curButton++)
                {
                    Root.Instance.mySongHandler.SetSong("Audio\\Music\\PT_13_end_credis");
                }
            }
        }

        /// <summary>
        /// Reaches full brightness after myColorFadeInTime (0.5 s), halfway through entry; the
        /// first call queues one slide-in per button.
        /// </summary>
        public void EnteringUpdate()
        {
            myFadeInColor = Color.Lerp(Color.Black, Color.White, Math.Min(1f, myElapsedTime / myColorFadeInTime));
            myBackGroundFadeInColor = myFadeInColor;
            if (!myIsAnimated)
            {
                myIsAnimated = true;
                // xVelocity × animationTime equals xOffset, so each start is exactly myPosition +
                // (xOffset, 0): a 200-wide image gives −411, moving a button at X 86 to −325.
                float xOffset = -myButtons[0].mySize.X - 10 - 201;
                float animationTime = myAniamtionTime - 0.75f;
                float xVelocity = xOffset / animationTime;

                for (int iterator = 0; iterator < myButtonCount; iterator++)
                {
                    Root.Instance.myTimedEffects.Add(new AnimatedImageEffect(myButtons[iterator].myImage, animationTime, myButtons[iterator].myPosition + new Vector2(xVelocity * animationTime, 0), myButtons[iterator].myPosition, 0.0f, Color.White));
                    // Each later button gets 0.15 more here: 0.25, 0.40, 0.55, and so on.
                    animationTime += 0.15f;
                }
            }
        }

        public void ClosingUpdate()
        {
            // Fades to black as myClosingTime approaches myAniamtionTime.
            myFadeInColor = Color.Lerp(Color.White, Color.Black, Math.Max(0f, myClosingTime / myAniamtionTime));
            myBackGroundFadeInColor = myFadeInColor;
            if (!myIsAnimated)
            {
                Root.Instance.myTimedEffects.Clear();
                myIsAnimated = true;
                for (int iterator = 0; iterator < myButtonCount; iterator++)
                {
                    // Subtracting (−2400, 0) moves each button 2400 units right; the fifth
                    // argument grows 0.15 per button index.
                    Root.Instance.myTimedEffects.Add(new AnimatedImageEffect(myButtons[iterator].myImage, 0.5f, myButtons[iterator].myPosition, myButtons[iterator].myPosition - new Vector2(-2400, 0), 0.15f * (float)iterator, myFadeInColor));
                }
            }
            // The menu swaps itself for a new MainMenuMode with the chosen mode pushed above it.
            // curButton advances once per check, so at most one branch matches.
            if (myClosingTime > myAniamtionTime)
            {
                Root.Instance.myModeStack.Pop();
                Root.Instance.myModeStack.Push(new MainMenuMode(Root.Instance.myContentManager));
                int curButton = 0;


                if (Root.Instance.myGameState.myCampaignProgression != -1)
                {
                    if (mySelectedButton == curButton++)
                    {
                        // Continue passes false and Start passes true; what the flag means lies in
                        // CampaignMode.
                        Root.Instance.myModeStack.Push(new CampaignMode(Root.Instance.myContentManager, false));
                    }
                }

                if (mySelectedButton == curButton++)
                {
                    Root.Instance.myModeStack.Push(new CampaignMode(Root.Instance.myContentManager, true));
                }

                if (mySelectedButton == curButton++)
                {
                    Root.Instance.myModeStack.Push(new SelectLevelMode(Root.Instance.myContentManager, false));
                }

                if (mySelectedButton == curButton++)
                {
                    Root.Instance.myModeStack.Push(new OptionsMode(Root.Instance.myContentManager, false));
                }

                if (mySelectedButton == curButton++)
                {
                    Root.Instance.myModeStack.Push(new CreditsMode());
                }

                if (mySelectedButton == curButton++)
                {
                    // Exit empties the whole stack, including the fresh menu pushed just above.
                    while (Root.Instance.myModeStack.Count != 0)
                    {
                        Root.Instance.myModeStack.Pop();
                    }
                }
            }
        }

        public void Update(GameTime gameTime)
        {
            // Resolution scale and input manager refresh on every call; the rest runs once per
            // Render.
            Core.Instance.myLogicRenderer.myDebugRenderer.CalculateResolutionScaleFrontEnd();

            Root.Instance.myInputManager.Update((float)gameTime.ElapsedGameTime.TotalSeconds, false);
            if (myHasUpdatedFlag != false)
            {
                return;
            }
            myHasUpdatedFlag = true;
            float myDeltaTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000f;
            myElapsedTime += myDeltaTime;
            Root.Instance.myDPADHandler.Update(myDeltaTime);          

            // The old background shows for the first 0.25 s of a change, then the selected one.
            // Its tint comes from the previous frame, since it is recomputed below after drawing.
            if (myFadeTime < myBackGroundFadeTime)
            {
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaqueScale(Vector2.Zero, new Vector2(myBackGrounds[myOldButton].Width, myBackGrounds[myOldButton].Height), myBackGrounds[myOldButton], myBackGroundFadeInColor);
            }
            else
            {
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaqueScale(Vector2.Zero, new Vector2(myBackGrounds[mySelectedButton].Width, myBackGrounds[mySelectedButton].Height), myBackGrounds[mySelectedButton], myBackGroundFadeInColor);
            }
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(Vector2.Zero, new Vector2(myOverLay.Width, myOverLay.Height), myOverLay, myFadeInColor);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(new Vector2(690, -35), new Vector2(myLogo.Width, myLogo.Height), myLogo, myFadeInColor);

            // Entering below 1 s, then displaying until a selection sets myIsClosingFlag, then
            // closing.
            if (myElapsedTime < myAniamtionTime)
            {
                EnteringUpdate();
            }
            else if (!myIsClosingFlag)
            { 
                myFadeTime += myDeltaTime;
                // Clearing each frame drops the slide-in effects once entering ends;
                // DisplayingUpdate draws the buttons itself.
                Root.Instance.myTimedEffects.Clear();
                DisplayingUpdate();
                // Brightness |fade − 0.25| / 0.25 is 1 at 0, black at 0.25 and 1 again at 0.5,
                // matching which background is drawn.
                myBackGroundFadeInColor = Color.Lerp(Color.Black, Color.White, Math.Abs((myFadeTime - myBackGroundFadeTime)  / myBackGroundFadeTime ));
            }
            else
            {
                myClosingTime += myDeltaTime;
                ClosingUpdate();
            }
            
            // Runs after the phase code, so effects added this frame also advance this frame.
            Root.Instance.myTimedEffects.Update((float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000f);

        }

        public void Render(GameTime gameTime)
        {
            float myDeltaTime = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000f;

            Core.Instance.myLogicRenderer.RenderFrame(null, null, myDeltaTime, RenderingType.MENU, CullingType.PORTALS);
            // Lets the next Update run its full body.
            myHasUpdatedFlag = false;
        }

    }
}
