/*
 * A mode that does its setup on its first Update and immediately replaces itself with the main
 * menu. The constructor loads a font, a logo and a backdrop and registers the two textures with
 * the GUI. Update starts the title music, selects player 0, attaches gamepad, keyboard and mouse
 * controllers, and then swaps modes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using EuphoriaGame.Player;
using EuphoriaGame.Input;

namespace EuphoriaGame.Modes
{
    public class SignInMode : Mode
    {
        SpriteFont mySignInFont;
        float myElapsedTime;
        float myClosingTime;
        bool myIsClosingFlag;
        private Texture2D myLogo;
        private Texture2D myBackDrop;
        private float myColorFadeInTime = 0.6f;

        public SignInMode()
        {
            mySignInFont = Root.Instance.myContentManager.Load<SpriteFont>("Gfx/Fonts/signin");
            myLogo = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("Gfx/gui/FrontEnd/Signin/TemporalityLogo");
            myBackDrop = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("Gfx/gui/FrontEnd/BackGrounds/BackGround04");
            Common.Root.Instance.AddGuiTexture(myLogo);
            Common.Root.Instance.AddGuiTexture(myBackDrop);
        }

        public void ModeFinished()
        {
            // Pop comes before Push so this mode leaves the stack and the main menu ends up on
            // top.
            Root.Instance.myModeStack.Pop();
            Root.Instance.myModeStack.Push(new MainMenuMode(Root.Instance.myContentManager));
        }
        public void Update(GameTime gameTime)
        {
            Root.Instance.mySongHandler.SetSong("Audio\\Music\\PT_01_fate_horizon");
            Root.Instance.myPlayerHandler.PlayerSelect(0);
            // These controllers are attached once, because ModeFinished pops this mode within the
            // same Update.
            Root.Instance.myInputManager.AttachController(new GamepadController(PlayerIndex.One));
			Root.Instance.myInputManager.AttachController(new KeyboardController());
			Root.Instance.myInputManager.AttachController(new MouseController());
            ModeFinished();
        }
        public void Render(GameTime gameTime)
        {
            // Draws a menu frame for whatever frames this mode stays on the stack.
            Nemesis3D.Core.Instance.myLogicRenderer.RenderFrame(null, null, 0.05f, Nemesis3D.RenderingType.MENU, Nemesis3D.CullingType.PORTALS);
        }
    }
}
