/*
 * Draws a zoomable minimap in the top-right of the screen, centred on the player's last avatar.
 * GenerateMiniMap loads the frame textures, lays out the screen rectangles, squares the world
 * bounds through CalcPos and obtains the map texture. SetIngamePlayer must also be called before
 * Update, because Update dereferences the player. Each Update reads zoom input, rebuilds the
 * marker list from area triggers and avatars, draws background, map, raster and markers, then
 * clears the markers and draws the front frame last. World X/Z positions map into the 1024-pixel
 * map texture through the squared bounds, then into screen space through the zoom factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Common;
using Nemesis3DCommon;
using Nemesis3D;
using EuphoriaGame.Player;
using EuphoriaGame.GameObjects;
using EuphoriaGame.Input;
using Common.Triggers;



 

namespace  EuphoriaGame.Gui
{
    public class MiniMap : GuiComponent
    {

        /// <summary>
        /// Side length in pixels of the map texture; world positions are normalised against the
        /// bounds and multiplied by this.
        /// </summary>
        private const int myRenderSize = 1024;
        private Texture2D myMap;
        private Texture2D myRazter;
        private Texture2D myBackground;
        private Texture2D myFront;
        private Vector2 myOutputSize;
        private Vector2 myImageOffsetSize;
        private Vector2 myImageSize;
        private Vector2 myRenderPosition;
        private Vector2 myImageRenderPosition;
        private Vector2 myLowBounds, myHighBounds;
        /// <summary>
        /// Zoom, in screen pixels per map-texture pixel; once input adjusts it, it stays between
        /// 0.25 and 1.0.
        /// </summary>
        private float myScaleFactor = 0.55f;
        /// <summary>
        /// Rebuilt during each Update and cleared after drawing, so a marker added through
        /// AddMarker appears for one frame only.
        /// </summary>
        private List<MiniMapMarker> myMarkers = new List<MiniMapMarker>();
        /// <summary>
        /// Cache of loaded marker textures keyed by content name, so each texture is loaded and
        /// registered as a GUI texture once.
        /// </summary>
        private Dictionary<string, Texture2D> myMarkerContainer = new Dictionary<string,Texture2D>();
        private Vector2 myPlayerPosition;
        private InGamePlayer myPlayer;
        private Texture2D myPlayerMarker;
        private bool myShowNotifyAnimation;
        private float myNotifyElapsedTime;

        public void SetIngamePlayer( InGamePlayer aPlayer)
        {
            myPlayer = aPlayer;
        }

        private Texture2D GetMarker(string aName)
        {
            Texture2D lTexture;
            if (!myMarkerContainer.TryGetValue(aName, out lTexture))
            {
                lTexture = Root.Instance.myContentManager.Load<Texture2D>(aName);
                Common.Root.Instance.AddGuiTexture(lTexture);
                myMarkerContainer.Add(aName, lTexture);
            }
            return lTexture;
        }

        /// <summary>
        /// Turns the portal bounds into a square with a 2-unit margin, centred on the same middle,
        /// so the square map texture is not stretched. Example: low (0,0) and high (100,40) give
        /// width 102, middle (50,20), low (-1,-31) and high (101,71).
        /// </summary>
        public void CalcPos()
        {
            Core.Instance.myLogicRenderer.myScene.myPortalManager.GetBounds(out myLowBounds, out myHighBounds);
            float maxwidth = Math.Max(myHighBounds.X - myLowBounds.X, myHighBounds.Y - myLowBounds.Y) + 2;
            Vector3 middle = new Vector3((myLowBounds.X + myHighBounds.X) * 0.5f, 0f, (myLowBounds.Y + myHighBounds.Y) * 0.5f);
            myLowBounds.X = middle.X - maxwidth / 2;
            myLowBounds.Y = middle.Z - maxwidth / 2;
            myHighBounds.X = middle.X + maxwidth / 2;
            myHighBounds.Y = middle.Z + maxwidth / 2;

            // Centres the map on the level middle until Update supplies an avatar position.
            SetPlayerPosition(middle);
        }

        public void GenerateMiniMap(Texture2D aImage)
        {
            myBackground = Root.Instance.myContentManager.Load<Texture2D>(@"gfx\gui\ui\map_back");
            myFront = Root.Instance.myContentManager.Load<Texture2D>(@"gfx\gui\ui\map_front");
			myImageSize = new Vector2(myFront.Width, myFront.Height); 
			myImageOffsetSize = new Vector2(30 ,36 );
			// The output area is the front frame minus the inset on both sides, extended 30 pixels
			// downwards; a 400x400 frame gives 340x358.
			myOutputSize = myImageSize - myImageOffsetSize * 2 + new Vector2(0, 30);
			// Right-aligns the frame 5 pixels in from x = 1920 and 5 pixels down from the top.
			myRenderPosition = new Vector2((1920 - myImageSize.X) - 5, 5);

            myImageRenderPosition = new Vector2(myRenderPosition.X + myImageOffsetSize.X, myRenderPosition.Y + myImageOffsetSize.Y);
            myRazter = Root.Instance.myContentManager.Load<Texture2D>(@"gfx\gui\ui\Minimap\Razter");
            myPlayerMarker = Root.Instance.myContentManager.Load<Texture2D>(@"gfx\gui\ui\Minimap\MiniMapMarker");

            Common.Root.Instance.AddGuiTexture(myRazter);
            Common.Root.Instance.AddGuiTexture(myPlayerMarker);
            Common.Root.Instance.AddGuiTexture(myBackground);
            Common.Root.Instance.AddGuiTexture(myFront);
            CalcPos();
            // With no supplied image, the scene renders a 1024-pixel map; otherwise
            // RenderMiniMap(-1) is still called and the supplied image is used as the map.
            if (aImage == null)
            {
                myMap = Scene.RenderMiniMap(myRenderSize);
            }
            else
            {
                Scene.RenderMiniMap(-1);
                myMap = aImage;
            }
        }

        public void AddMarker(Texture2D aImage, Microsoft.Xna.Framework.Vector3 aPosition)
        {

            myMarkers.Add(new MiniMapMarker(new Microsoft.Xna.Framework.Vector2(aPosition.X, aPosition.Z),
            new Microsoft.Xna.Framework.Vector2(aImage.Width, aImage.Height), aImage, Microsoft.Xna.Framework.Color.White,0.0f));
        }

        private void SetPlayerPosition(Vector3 aPosition)
        {
            myPlayerPosition = new Vector2(aPosition.X, aPosition.Z);
        }

        /// <summary>
        /// Maps each marker from world X/Z into map-texture pixels, shifts it by the window origin
        /// start, applies the zoom, and draws it only when it lies strictly inside the output
        /// rectangle. Example: with bounds (-1,-31) to (101,71), a marker at (50,20) gives
        /// (512,512); with start (300,300) and zoom 0.55 it lands at (116.6,116.6) before the
        /// screen offset is added.
        /// </summary>
        private void RenderMarkers(Vector2 start, float alpha)
        {
            for (int i = 0; i < myMarkers.Count; i++)
            {
                Vector2 lPos = (myMarkers[i].myPosition - myLowBounds) / (myHighBounds - myLowBounds) * myRenderSize;
                lPos -= start;
                lPos *= myScaleFactor;

                if (lPos.X > 0 && lPos.Y > 0 && lPos.X < myOutputSize.X && lPos.Y < myOutputSize.Y)
                {
                    lPos += myImageRenderPosition;

                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaOriginScale(lPos, myMarkers[i].mySize, myMarkers[i].myMarker, myMarkers[i].myMarkerColor * alpha, myMarkers[i].myRotation , 1);
                }
                      
            }
        }


        public void UpdateAreatriggers()
        {
            AreaTriggerContainer lTriggerContainer = Common.Root.Instance.myAreaTriggerContainer;
            for (int i = 0; i < lTriggerContainer.myAreaTriggers.Count; i++)
            {
                // Only triggers with a pressed symbol get a marker. Triggers that have been
                // delayed-triggered are drawn 1.3 times larger, so a 32-pixel marker becomes 41.6.
                if (lTriggerContainer.myAreaTriggers[i].myPressedSymbol != null)
                {  
                    Texture2D lMarker = GetMarker(lTriggerContainer.myAreaTriggers[i].GetRealSymbol());

                    if (!lTriggerContainer.myAreaTriggers[i].myHasBeenDelayedTriggeredFlag)
                    {
                        myMarkers.Add(new MiniMapMarker(new Vector2(lTriggerContainer.myAreaTriggers[i].myBoundingSphere.Center.X,
                        lTriggerContainer.myAreaTriggers[i].myBoundingSphere.Center.Z),new Vector2(lMarker.Width, lMarker.Height),
                        lMarker, Color.White, lTriggerContainer.myAreaTriggers[i].GetRotation())); 
                    }
                    else
                    {
                        myMarkers.Add(new MiniMapMarker(new Vector2(lTriggerContainer.myAreaTriggers[i].myBoundingSphere.Center.X,
                        lTriggerContainer.myAreaTriggers[i].myBoundingSphere.Center.Z), new Vector2(lMarker.Width*1.3f, lMarker.Height*1.3f),
                        lMarker, Color.White, lTriggerContainer.myAreaTriggers[i].GetRotation()));
                    }
                    

                }
            }
        }

        public void Update(float aElapsedTime)
        {
            InputState lInput = Root.Instance.myInputManager.GetState();
            // Zooming in multiplies by 2 plus the frame time and clamps to 1.0, so from 0.55 it
            // reaches 1.0 in one frame. Zooming out shrinks by twice the frame time per frame,
            // about 3.2% at 0.016 s, down to 0.25.
            if (lInput.scaleUpMinimapRequested)
            {
                             myScaleFactor *= (2.0f+aElapsedTime);
                             myScaleFactor = Math.Min(myScaleFactor, 1.0f);
            }
            if (lInput.scaleDownMinimapRequested)
            {
                             myScaleFactor *= (1.0f-(aElapsedTime*2));
                             myScaleFactor = Math.Max(myScaleFactor, 0.25f);
            }

            for (int i = 0; i < Root.Instance.myGameObjects.myGameObjectsWithMarkers.Count; i++)
            {
                Root.Instance.myGameObjects.myGameObjectsWithMarkers[i].GetMarker();

                // Notify resets the pulse timer, so the pulse keeps restarting for as long as any
                // marked object reports that it is animated.
                if (Root.Instance.myGameObjects.myGameObjectsWithMarkers[i].IsAnimated())
                {
                    Notify();
                }

                
 
            }

            float lAlpha = 1;
            if (myShowNotifyAnimation)
            {
                // Pulse alpha is |cos(5t)| scaled into the range 0.33 to 0.99: 0.99 at t = 0 and
                // 0.33 near t = 0.314. The pulse stops once t passes 1.25 seconds.
                lAlpha = Math.Abs((float)Math.Cos(myNotifyElapsedTime * 5.0f));
                lAlpha = lAlpha * 0.66f +0.33f;

                myNotifyElapsedTime += aElapsedTime;
                if (myNotifyElapsedTime > 1.25f)
                {
                    myShowNotifyAnimation = false;
                }
            }


            UpdateAreatriggers();
            // Every avatar except the last gets a marker tinted by its index in the renderer's
            // avatar colours. The last avatar is white and is the one the map centres on; reading
            // myAvatars[Count-1] requires the player to have at least one avatar.
            for (int i = 0; i < myPlayer.myAvatars.Count - 1; i++)
            {
                myMarkers.Add(new MiniMapMarker(
                    new Vector2(myPlayer.myAvatars[i].myPosition.X, myPlayer.myAvatars[i].myPosition.Z),
                    new Vector2(myPlayerMarker.Width, myPlayerMarker.Height), myPlayerMarker, Core.Instance.myRenderer.myAvatarColors[i],0.0f));
            }
            myMarkers.Add(new MiniMapMarker(new Vector2(myPlayer.myAvatars[myPlayer.myAvatars.Count - 1].myPosition.X, myPlayer.myAvatars[myPlayer.myAvatars.Count - 1].myPosition.Z),
                new Vector2(myPlayerMarker.Width, myPlayerMarker.Height), myPlayerMarker,Color.White,0.0f));
            SetPlayerPosition(myPlayer.myAvatars[myPlayer.myAvatars.Count - 1].myPosition);

            // Window origin in map-texture pixels, chosen so the centred avatar lands at half the
            // output size: (p minus origin) times zoom equals output/2. RenderMarkers uses the
            // same origin, so markers line up with the map.
            Vector2 lPos = (myPlayerPosition - myLowBounds) / (myHighBounds - myLowBounds) * myRenderSize - myOutputSize / 2 / myScaleFactor;

            
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderPosition, myBackground, Color.White, 0);
          
            // The map is drawn at half opacity over the background, with the raster overlay above
            // it and the markers after both.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition, myOutputSize,myOutputSize/myScaleFactor,lPos, myMap, new Color(255, 255, 255, 128), 1);
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition, myOutputSize, myRazter, new Color(255, 255, 255, 0), 0.0f, 2);
            
            RenderMarkers(lPos,lAlpha);

            // Clearing here keeps markers from piling up across frames, since triggers and avatars
            // are re-added on every Update.
            myMarkers.Clear();

            // The front frame is drawn last and tinted by the pulse alpha, so it blinks together
            // with the markers during a notification.
            Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myRenderPosition, myFront, Color.White * lAlpha, 2);
            
           
            


           
           

        }


        /// <summary>
        /// Starts or restarts the 1.25-second pulse of the frame and markers.
        /// </summary>
        public void Notify()
        {
            myShowNotifyAnimation = true;
            myNotifyElapsedTime = 0;
        }


    }
}
