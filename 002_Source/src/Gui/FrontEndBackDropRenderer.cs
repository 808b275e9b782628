/*
 * Draws a front-end menu backdrop: a full-size opaque background, an alpha-blended overlay and,
 * when the window flag is set, up to two buttons picked by enum in the constructor. Button
 * positions are fixed offsets added to myPosition. That same position plus the texture size gives
 * the hit rectangles that Render uses to pick the mouse-over image, and that callers use to ask
 * whether the cursor is over a button. Render converts the cursor to native coordinates first, so
 * callers pass it in the space that conversion expects.
 */
using System;
using System.Linq;
using Nemesis3D;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace EuphoriaGame.Gui
{
    class FrontEndBackDropRenderer
    {
        private static Vector2 Top = new Vector2(0, 0);
        private static Vector2 Bottom = new Vector2(0, 497);
        private static Vector2 Left = new Vector2(0, 39);
        private static Vector2 Right = new Vector2(859, 39);
        private static Vector2 LeftButton = new Vector2(130, 870);
        private static Vector2 RightButton = new Vector2(1330, 870);
        private static Vector2 MiddleStart = new Vector2(30, 39);
        private static Vector2 MiddleEnd = new Vector2(860, 499);

        /// <summary>
        /// A null normal image means the button does not exist: Render skips it and the IsOver
        /// methods return false.
        /// </summary>
        private Texture2D myLeftButtonImage;
        private Texture2D myRightButtonImage;
        private Texture2D myLeftButtonMouseOverImage;
        private Texture2D myRightButtonMouseOverImage;
        private Texture2D myBackGroundImage;
        private Texture2D myOverlayImage;

        private Vector2 myPosition;
        private bool myRenderWindowFlag;

        /// <summary>
        /// All textures are loaded and registered here, so Render does no loading; the flag only
        /// controls whether buttons are drawn, not whether their textures load.
        /// </summary>
        public FrontEndBackDropRenderer(Vector2 aPosition, LeftButtonType aLeftButtonType, RightButtonType aRightButtonType, bool aRenderWindowFlag)
        {
            myBackGroundImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//BackGrounds//Background01");
            myOverlayImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//Level Select//BG_Full");

            Common.Root.Instance.AddGuiTexture(myBackGroundImage);
            Common.Root.Instance.AddGuiTexture(myOverlayImage);

            myPosition = aPosition;

            switch (aLeftButtonType)
            {
                case LeftButtonType.REPLAY:
                    myLeftButtonImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//FrontEnd_LeftButton_Replay");
                    // Replay uses the same texture for both states, so hovering over it does not
                    // change its look.
                    myLeftButtonMouseOverImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//FrontEnd_LeftButton_Replay");

                    Common.Root.Instance.AddGuiTexture(myLeftButtonImage);
                    Common.Root.Instance.AddGuiTexture(myLeftButtonMouseOverImage);
                    break;
                case LeftButtonType.APPLY:
                    myLeftButtonImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//Level Select//Apply_Icon");
                    myLeftButtonMouseOverImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//Level Select//Apply_Icon_mouseover");

                    Common.Root.Instance.AddGuiTexture(myLeftButtonImage);
                    Common.Root.Instance.AddGuiTexture(myLeftButtonMouseOverImage);
                    break;
                default:
                    // Only the normal image is set to null here; the mouse-over field is left
                    // unassigned, and every read of it sits behind a null check on the normal
                    // image.
                    myLeftButtonImage = null;
                    break;
            }

            switch (aRightButtonType)
            {
                case RightButtonType.NEXT:
                    myRightButtonImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//Level Select//nex_icon");
                    myRightButtonMouseOverImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//Level Select//nex_icon_mouseover");

                    Common.Root.Instance.AddGuiTexture(myRightButtonImage);
                    Common.Root.Instance.AddGuiTexture(myRightButtonMouseOverImage);
                    break;
                case RightButtonType.CLOSE:
                    myRightButtonImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//Level Select//back_icon");
                    myRightButtonMouseOverImage = Root.Instance.myContentManager.Load<Texture2D>("Gfx/gui/FrontEnd//Level Select//back_iicon_mouseover");

                    Common.Root.Instance.AddGuiTexture(myRightButtonImage);
                    Common.Root.Instance.AddGuiTexture(myRightButtonMouseOverImage);
                    break;
                default:
                    myRightButtonImage = null;
                    break;
            }

            myRenderWindowFlag = aRenderWindowFlag;
        }

        public void Render(Color aColor, Vector2 aCursorPosition)
        {
            // The hit tests below compare against native coordinates, so the cursor must be
            // converted before IsOverLeftButton and IsOverRightButton see it.
            aCursorPosition = Core.Instance.myLogicRenderer.myDebugRenderer.ConvertToNative(aCursorPosition);

            // Both full-screen layers are drawn at the origin at their own texture size, the
            // background opaque and the overlay alpha-blended on top, before any button.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageOpaqueScale(Vector2.Zero, new Vector2(myBackGroundImage.Width, myBackGroundImage.Height), myBackGroundImage, aColor);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(Vector2.Zero, new Vector2(myOverlayImage.Width, myOverlayImage.Height), myOverlayImage, aColor);

            // With the flag off only the two layers appear, but IsOverLeftButton and
            // IsOverRightButton still report hits, since they check the textures and not this
            // flag.
            if (myRenderWindowFlag == true)
            {
                //Render the right button
                if (myRightButtonImage != null)
                {
                    // The right button draws its normal image when the cursor is outside and its
                    // mouse-over image when inside; the left button below tests the same thing in
                    // the opposite order.
                    if (IsOverRightButton(aCursorPosition) == false)
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myPosition + RightButton, new Vector2(myRightButtonImage.Width, myRightButtonImage.Height), myRightButtonImage, aColor);
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myPosition + RightButton, new Vector2(myRightButtonMouseOverImage.Width, myRightButtonMouseOverImage.Height), myRightButtonMouseOverImage, aColor);
                    }
                }

                if (myLeftButtonImage != null)
                {
                    if (IsOverLeftButton(aCursorPosition) == true)
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myPosition + LeftButton, new Vector2(myLeftButtonMouseOverImage.Width, myLeftButtonMouseOverImage.Height), myLeftButtonMouseOverImage, aColor);
                    }
                    else
                    {
                        Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myPosition + LeftButton, new Vector2(myLeftButtonImage.Width, myLeftButtonImage.Height), myLeftButtonImage, aColor);
                    }
                }
            }
        }

        public void PostRender(Color aColor)
        {
        }

        public bool IsOverLeftButton(Vector2 cursorPosition)
        {
            if (myLeftButtonImage == null)
            {
                return false;
            }

            // Bounds is a struct copy taken only for the texture size; X and Y are then replaced
            // with the on-screen offset.
            Rectangle tBounds = myLeftButtonImage.Bounds;

            Vector2 offset = myPosition + LeftButton;
            Vector2 size = new Vector2(tBounds.Width, tBounds.Height);

            // Example: myPosition (0,0) and a 200x100 image give X 130 and Y 870, so the cursor
            // hits for 130 <= x < 330 and 870 <= y < 970, because XNA Rectangle.Contains excludes
            // the right and bottom edges.
            tBounds.X = (int)offset.X;
            tBounds.Y = (int)offset.Y;
            tBounds.Width = (int)size.X;
            tBounds.Height = (int)size.Y;

            return tBounds.Contains((int)cursorPosition.X, (int)cursorPosition.Y);
        }

        public bool IsOverRightButton(Vector2 cursorPosition)
        {
            if (myRightButtonImage == null)
            {
                return false;
            }

            Rectangle tBounds = myRightButtonImage.Bounds;

            Vector2 offset = myPosition + RightButton;
            Vector2 size = new Vector2(tBounds.Width, tBounds.Height);

            tBounds.X = (int)offset.X;
            tBounds.Y = (int)offset.Y;
            tBounds.Width = (int)size.X;
            tBounds.Height = (int)size.Y;

            return tBounds.Contains((int)cursorPosition.X, (int)cursorPosition.Y);
        }
    }
}
