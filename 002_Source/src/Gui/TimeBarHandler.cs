/*
 * Draws the in-game time-point bar with three layers: a trailing bar that eases toward the current
 * points, an optional overlay for a pending cost, and three rows of star markers at the level's
 * star limits, all under a foreground frame. Each frame the owner sets the points and, if needed,
 * a cost, then calls Update. Update advances the easing, draws, and clears the cost flag and time
 * offset, so a cost shows only for a frame in which UpdateCost ran before Update. A nested bar
 * type and two helpers lay out one bar per avatar from segment times and clip them to a 560 by 50
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EuphoriaGame.GameObjects;
using EuphoriaGame.Modes;
using EuphoriaGame.Player;
using Microsoft.Xna.Framework;
using Common;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;

namespace EuphoriaGame.Gui
{
    public class TimeBarHandler : GuiComponent
    {
        /// <summary>
        /// Holds one avatar bar in pixel space. The clip fields hold the visible part, measured
        /// from the bar's own origin.
        /// </summary>
        class BarToRender
        {
            public Vector2 myPosition;
            public Vector2 mySize;
            public Vector2 myClipSize;
            public Vector2 myClipPosition;
            public Color myColor;

            public BarToRender(Color aColor, Vector2 aPosition, Vector2 aSize)
            {
                myColor = aColor;
                myPosition = aPosition;
                mySize = aSize;
                myClipPosition = Vector2.Zero;
                myClipSize = aSize;
            }

            /// <summary>
            /// Clamps the offset of aLowerClip from the bar to the range 0 to mySize on each axis
            /// and keeps what lies past it. A bar at (100,15) sized (50,5), clipped at (120,0),
            /// gets clip position (20,0) and clip size (30,5). A clip point past the right edge
            /// leaves zero width.
            /// </summary>
            public void Clip(Vector2 aLowerClip)
            {
                myClipPosition = aLowerClip - myPosition;
                myClipPosition.X = Math.Max(myClipPosition.X, 0);
                myClipPosition.Y = Math.Max(myClipPosition.Y, 0);
                myClipPosition.X = Math.Min(myClipPosition.X, mySize.X);
                myClipPosition.Y = Math.Min(myClipPosition.Y, mySize.Y);
                myClipSize = mySize - myClipPosition;
            }
        }

        /// <summary>
        /// Rows are 5 pixels high and start 15 apart, and HorizontalScale turns one unit of segment
        /// time into 5 pixels.
        /// </summary>
        const int BarSize = 5;
        const int SizeBetwenBars = 10;
        const int VerticalScollsize = 50;
        const int HorizontalScollsize = 560;
        const int HorizontalScale = 5;

        InGamePlayer myInGamePlayer;

        List<BarToRender> myBars = new List<BarToRender>();
        float myMaxTimePoints;
        float myMaxPointSpeed = 5.0f;

        Texture2D myBarImage;
        Texture2D myForeGround;
        /// <summary>
        /// Trails myCurrentPoint, moving at most myMaxPointSpeed per unit of elapsed time.
        /// </summary>
        float myInterpolatedPoints;

        bool myShowCostMode;
        float myCurrentCost;
        float myCurrentPoint;
        int myTimeOffset;
        /// <summary>
        /// Top of the visible bar window. It is kept between frames so it grows by at most 30 per
        /// unit of time but can drop at once.
        /// </summary>
        float lastMinY;

        Vector2 myImageOffsetSize = new Vector2(55, 60);
        Vector2 myTimePointBarOffsetSize = new Vector2(53, 16);
        Vector2 myTimePointBarSize = new Vector2(905, 14);
        Vector2 myImageRenderPosition = new Vector2(400, 10);
        Vector2 myRenderPosition;

        Texture2D myTimePointsBarBase;
        Texture2D myTimePointsBarGlass;
        Texture2D myTimePointsBarGlassFail;
        Texture2D myStar;

        /// <summary>
        /// Point values of the one-, two- and three-star limits, taken from the level end data.
        /// </summary>
        float[] myStarLimits = new float[3];

        public TimeBarHandler(InGamePlayer aInGamePlayer, LevelEndScreenData someLevelEndData)
        {
            myRenderPosition = myImageRenderPosition + myImageOffsetSize;

            myInGamePlayer = aInGamePlayer;
            myBarImage = Root.Instance.myContentManager.Load<Texture2D>(@"Gfx\Gui\Ui\TimeBar\Bar");
            myForeGround = Root.Instance.myContentManager.Load<Texture2D>(@"Gfx\Gui\Ui\TimeLine_front");

            myTimePointsBarBase = Nemesis3D.Core.Instance.myContent.Load<Texture2D>(@"Gfx\Gui\Ui\TimeBar\TimeLineBarBase");
            myTimePointsBarGlass = Nemesis3D.Core.Instance.myContent.Load<Texture2D>(@"Gfx\Gui\Ui\TimeBar\TimeBarGlass");
            myTimePointsBarGlassFail = Nemesis3D.Core.Instance.myContent.Load<Texture2D>(@"Gfx\Gui\Ui\TimeBar\TimeBarGlassFail");
            myStar = Nemesis3D.Core.Instance.myContent.Load<Texture2D>("GFX//gui//FrontEndScreens//GUI_Star");

            myStarLimits[0] = someLevelEndData.my1StarLimit;
            myStarLimits[1] = someLevelEndData.my2StarLimit;
            myStarLimits[2] = someLevelEndData.my3StarLimit;

            Common.Root.Instance.AddGuiTexture(myBarImage);
            Common.Root.Instance.AddGuiTexture(myForeGround);
            Common.Root.Instance.AddGuiTexture(myTimePointsBarBase);
            Common.Root.Instance.AddGuiTexture(myTimePointsBarGlass);
            Common.Root.Instance.AddGuiTexture(myTimePointsBarGlassFail);

            // The bar starts full, and the eased value starts equal to it, so nothing trails on
            // the first frame.
            myMaxTimePoints = myInGamePlayer.myInitialTimeScore;

            myCurrentPoint = myMaxTimePoints;
            myInterpolatedPoints = myCurrentPoint;
        }

        /// <summary>
        /// Rebuilds one bar per avatar from its segment start and end times. For example, avatar 2
        /// spanning times 10 to 30 gets position (50,30), size (100,5) and the renderer's avatar
        /// color at index 2.
        /// </summary>
        void GenerateBars()
        {
            myBars.Clear();

            for (int i = 0; i < myInGamePlayer.myAvatars.Count; i++)
            {
                float startPoint = Root.Instance.myCommandHandler.mySegmentHandler.GetStartTimeForAvatar(myInGamePlayer.myAvatars[i]);
                float endPoint = Root.Instance.myCommandHandler.mySegmentHandler.GetEndTimeForAvatar(myInGamePlayer.myAvatars[i]);
                myBars.Add(new BarToRender(Nemesis3D.Core.Instance.myRenderer.myAvatarColors[i], new Vector2(startPoint * HorizontalScale, i * (BarSize + SizeBetwenBars)), new Vector2((endPoint - startPoint) * HorizontalScale, BarSize)));
            }
        }

        /// <summary>
        /// Finds the bounding box of all bars and narrows it to the rightmost 560 and lowest 50
        /// pixels. It then moves lastMinY toward that top edge and uses the result as the clip
        /// corner.
        /// </summary>
        void ClipBars(float aElapsedTime)
        {
            // Create a boundingbox of all bars now, calculate if we want to lower/raise clipping point
            // Clip all bars
            Vector2 startPoint = new Vector2(9999, 9999);
            // The first bar replaces the 9999 sentinels. With no bars the box stays inverted, and
            // neither size check fires.
            Vector2 endPoint = new Vector2(-9999, -9999);
            for (int i = 0; i < myBars.Count; i++)
            {
                startPoint = Vector2.Min(startPoint, myBars[i].myPosition);
                endPoint = Vector2.Max(endPoint, myBars[i].myPosition + myBars[i].mySize);
            }

            if (endPoint.X - startPoint.X > HorizontalScollsize)
            {
                startPoint.X = endPoint.X - HorizontalScollsize;
            }

            if (endPoint.Y - startPoint.Y > VerticalScollsize)
            {
                startPoint.Y = endPoint.Y - VerticalScollsize;
            }

            // lastMinY climbs by 30 per unit of elapsed time but is capped at the box top, so the
            // window scrolls toward larger Y gradually and jumps back at once.
            lastMinY += aElapsedTime * 30.0f;
            if (lastMinY > startPoint.Y)
            {
                lastMinY = startPoint.Y;
            }
            startPoint.Y = lastMinY;

            // If bounding box is too large, clip the left and upper part so its 560x50
            for (int i = myBars.Count - 1; i >= 0; i--)
            {
                // Walking backward keeps RemoveAt from shifting bars not yet visited. A bar whose
                // bottom is at or above the window top is dropped, as is one ending at or left of
                // its left edge.
                if (myBars[i].myPosition.Y + myBars[i].mySize.Y - startPoint.Y <= 0)
                {
                    myBars.RemoveAt(i);
                    continue;
                }
                if (myBars[i].myPosition.X + myBars[i].mySize.X - startPoint.X <= 0)
                {
                    myBars.RemoveAt(i);
                    continue;
                }

                myBars[i].Clip(startPoint);
            }
        }

        /// <summary>
        /// Draws layered quads from the same origin, each later one on top. The eased points are
        /// drawn in BlueViolet, then the current points in Blue, so a drop in points shows as a
        /// BlueViolet tail that shrinks as the easing catches up.
        /// </summary>
        void RenderBars()
        {
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition + myTimePointBarOffsetSize,
                                                                    new Vector2(myTimePointBarSize.X * (myInterpolatedPoints / myMaxTimePoints), myTimePointBarSize.Y), myTimePointsBarBase, Color.BlueViolet, 0, 1);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition + myTimePointBarOffsetSize,
                                                                        new Vector2(myTimePointBarSize.X * (myCurrentPoint / myMaxTimePoints), myTimePointBarSize.Y), myTimePointsBarBase, Color.Blue, 0, 1);

            // In cost mode the current width is drawn DarkBlue, and Blue then covers only points
            // minus cost, leaving the cost as a dark segment. The fail glass replaces the normal
            // glass when the cost exceeds the points.
            if (myShowCostMode)
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition + myTimePointBarOffsetSize,
                                                                        new Vector2(myTimePointBarSize.X * (myCurrentPoint / myMaxTimePoints), myTimePointBarSize.Y), myTimePointsBarBase, Color.DarkBlue, 0, 1);

                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition + myTimePointBarOffsetSize,
                                                                        new Vector2(myTimePointBarSize.X * ((myCurrentPoint - myCurrentCost) / myMaxTimePoints), myTimePointBarSize.Y), myTimePointsBarBase, Color.Blue, 0, 1);
                if (myCurrentCost > myCurrentPoint)
                {
                    Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition + myTimePointBarOffsetSize, myTimePointBarSize, myTimePointsBarGlassFail, Color.White);
                    
                }

                else
                {
                    Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition + myTimePointBarOffsetSize, myTimePointBarSize, myTimePointsBarGlass, Color.White);
                }
            }
            else
            {
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition + myTimePointBarOffsetSize, myTimePointBarSize, myTimePointsBarGlass, Color.White);
            }

            // Each star limit i gets i+1 stars placed at that limit's fraction of the bar width.
            // The stars are green when the current points exceed the limit and red otherwise.
            for (int i = 0; i < 3; i++)
            {
                Vector2 pRenderPosition = myImageRenderPosition + myTimePointBarOffsetSize + new Vector2(myTimePointBarSize.X * (myStarLimits[i] / myMaxTimePoints), 0);
                Color colorToRender = Color.Red;
                if (myStarLimits[i] < myCurrentPoint)
                {

                    colorToRender = new Color(0, 245, 0);
                }
                for (int k = 0; k <= i; k++)
                {
                    Color newColor = Color.White;
                    // The integer division i/2 centers only the three-star row. Horizontal
                    // offsets, in units of 0.425 star widths, are 0 for i=0, then 0 and 1 for i=1,
                    // then -1, 0 and 1 for i=2.
                    Vector2 offset = new Vector2((k - i / 2) * myStar.Width * 0.425f, SizeBetwenBars + myStar.Height);
                    // Brightness ramps from star to star: for i=2 the stars get one third, two
                    // thirds and all of the color.
                    newColor.R = (byte)(((k + 1) * colorToRender.R) / (i + 1));
                    newColor.G = (byte)(((k + 1) * colorToRender.G) / (i + 1));
                    newColor.B = (byte)(((k + 1) * colorToRender.B) / (i + 1));
                    newColor.A = (byte)(255);

                    Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(pRenderPosition + offset, new Vector2(myStar.Width, myStar.Height), myStar, newColor, 0);
                }
            }
            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImageRenderPosition, myForeGround, Color.White, 2);
        }

        /// <summary>
        /// Steps the eased value toward the current value by myMaxPointSpeed times the elapsed
        /// time, in the direction of the gap. Going from 100 toward 80 with an elapsed time of 0.5,
        /// it moves to 97.5. A gap smaller than one step snaps straight to the target.
        /// </summary>
        void UpdateTimePoints(float aElapsedTime)
        {
            float difference = myCurrentPoint - myInterpolatedPoints;
            if (Math.Abs(difference) < myMaxPointSpeed * aElapsedTime)
            {
                myInterpolatedPoints = myCurrentPoint;
                return;
            }

            myInterpolatedPoints += difference * ((myMaxPointSpeed * aElapsedTime) / Math.Abs(difference));
        }

        /// <summary>
        /// The flag and offset are reset after drawing, so callers must repeat UpdateCost and
        /// UpdateTimeOffset every frame for them to take effect.
        /// </summary>
        public void Update(float aElapsedTime)
        {
            UpdateTimePoints(aElapsedTime);
            RenderBars();

            myTimeOffset = 0;
            myShowCostMode = false;
        }

        public void UpdateTimeOffset(int aOffset)
        {
            myTimeOffset = aOffset;
        }

        public void UpdateCurrentTimePoint(float aTimeScore)
        {
            myCurrentPoint = aTimeScore;
        }

        public void UpdateCost(float aCost)
        {
            myCurrentCost = aCost;
            myShowCostMode = true;
        }
    }
}
