/*
 * Loads the level's journals from a content file, then each frame picks the enabled journal the
 * player is looking at and draws layered marker rings and a pickup hint over it on screen.
 * LoadDataBase must run first: it loads the ring and hint textures that Update draws and rebuilds
 * the journal list. Update asks GetClosestJournal for a target, which filters by view cone and
 * enabled flag, ranks by an angle-weighted distance, then lets CullJournal drop the winner if the
 * portal system reports it hidden. AttemptPickup only raises a flag that the next Update acts on
 * and clears.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using EuphoriaGame;
using Common;
using EuphoriaGame.Gui;
using Nemesis3D;


namespace EuphoriaGame.Journals
{
    public class JournalManager
    {
        List<Journal> myJournals = new List<Journal>();
        private Texture2D myMiddleRing;
        private Texture2D myXButton;
        private Texture2D mySecondRing;
        private Texture2D myThirdRing;
        private Model_Mesh myPointLightModel;
        /// <summary>
        /// Target chosen on the previous Update; comparing the new choice against it is what resets
        /// the ring animation when the target changes.
        /// </summary>
        private Journal CurrentClosest;
        /// <summary>
        /// Cosine of 37.5 degrees, about 0.793: a journal is a candidate only when the angle
        /// between the look direction and the direction to it is under 37.5 degrees, a cone 75
        /// degrees wide.
        /// </summary>
        float AngleCutOff = (float)Math.Cos(MathHelper.ToRadians(37.5f));
        /// <summary>
        /// Seconds the current target has stayed the target; it drives the second ring's rotation.
        /// </summary>
        float JournalAnimationtime;
        /// <summary>
        /// Set by AttemptPickup and cleared at the end of every Update, so a request lives for
        /// exactly one Update.
        /// </summary>
        bool myPickupFlag;

        /// <summary>
        /// Sets the flag on every journal whose record name equals aName; with no match nothing
        /// changes. GetClosestJournal skips journals whose flag is false.
        /// </summary>
        public void UpdateJournal(string aName, bool aFlag)
        {
            for (int i = 0; i < myJournals.Count; i++)
            {
                if (myJournals[i].myJournalData.myName == aName)
                {
                    myJournals[i].myEnabled = aFlag;
                }
            }
        }

        public JournalManager()
        {

        }

        public void Clear()
        {
            myJournals.Clear();
            // Also forgets the current target so Update cannot keep pointing at a journal no
            // longer in the list.
            CurrentClosest = null;
        }

        public void LoadDataBase(string aFileName)
        {
            myMiddleRing = Root.Instance.myContentManager.Load<Texture2D>("gfx//gui//ui//Marker//marker1");
            mySecondRing = Root.Instance.myContentManager.Load<Texture2D>("gfx//gui//ui//Marker///marker2");
            myThirdRing = Root.Instance.myContentManager.Load<Texture2D>("gfx//gui//ui//Marker///marker3");
            myXButton = Root.Instance.myContentManager.Load<Texture2D>("gfx//gui//ui//Hints///Icon_E");
            myPointLightModel = ModelFactory.GetSphere().myMesh;
            Common.Root.Instance.AddGuiTexture(myMiddleRing);
            Common.Root.Instance.AddGuiTexture(mySecondRing);
            Common.Root.Instance.AddGuiTexture(myThirdRing);
            Common.Root.Instance.AddGuiTexture(myXButton);

            // Runs after the textures load and before the list is read, so journals from an
            // earlier load are replaced rather than appended to.
            Clear();
            Common.JournalDataList aList = Root.Instance.myContentManager.Load<Common.JournalDataList>(aFileName);
            for (int i = 0; i < aList.myJournals.Count; i++)
            {
                myJournals.Add(new Journal(aList.myJournals[i]));
            }
        }

        /// <summary>
        /// Only records the request; Update opens the journal if the player is within 10 units of
        /// the current target, and drops the request either way.
        /// </summary>
        public void AttemptPickup()
        {
            myPickupFlag = true;
        }
        public void Update(Vector3 aPosition, Vector3 aLookAtDirection, float aElapsedTime)
        {
            Journal ClosestJournal = GetClosestJournal(aPosition, aLookAtDirection);

            // Any change of target, including to or from none, restarts the animation time at
            // zero; an unchanged target accumulates elapsed time.
            if (CurrentClosest != ClosestJournal)
            {
                CurrentClosest = ClosestJournal;
                JournalAnimationtime = 0;
            }
            else
            {
                JournalAnimationtime += aElapsedTime;
            }
            
            if (CurrentClosest != null)
            {
                Matrix ProjMat = Core.Instance.myLogicRenderer.myScene.GetCameraInstance().myProjectionMatrix;
                Matrix InverseViewMatrix = Core.Instance.myLogicRenderer.myScene.GetCameraInstance().myInverseOrientationMatrix;
                // This distance drives every fade and threshold below: outer ring under 30, second
                // ring under 20, third ring under 15, hint and pickup under 10.
                float JournalDist = (CurrentClosest.myPosition - aPosition).Length();
                Vector3 DrawPos = Core.Instance.myDefaultViewPort.Project(CurrentClosest.myPosition + new Vector3(0, 0, 0), ProjMat, InverseViewMatrix, Matrix.Identity);
                
                Color C = Color.White;
                // Outer ring fades linearly: opaque at distance 0, alpha 255 * 0.5 = 127 at 15,
                // and fully transparent from 30 onward.
                C.A = (byte)(255 * Math.Max(0, 1 - (JournalDist / 30)));
                // Projects a point 5 units across at depth max(1, distance - 10) and divides by
                // |W|, so the result shrinks as the journal gets farther away; both axes are
                // capped at 0.5 so near journals never exceed half the texture size. Only X is
                // used for sizing the images.
                Vector4 Angle = Vector4.Transform(new Vector4(5, 5, (Math.Max(1 , JournalDist - 10)), 1), ProjMat);
                Angle /= Math.Abs(Angle.W);
                Angle.X = Math.Min(0.5f, Angle.X);
                Angle.Y = Math.Min(0.5f, Angle.Y);
                Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAdd( new Vector2(DrawPos.X, DrawPos.Y),
                    new Vector2(myMiddleRing.Width * Angle.X, myMiddleRing.Height * Angle.X), myMiddleRing, C, 0);

                // The second ring is rotated by the animation time capped at pi/2, so it turns a
                // quarter and stops. Outside 20 units the timer is held at zero, so the turn
                // replays each time the player comes back within range.
                if (JournalDist < 20)
                {
                    C = Color.White;
                    C.A = (byte)(255 * Math.Max(0, 1 - (JournalDist / 20)));
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAdd( new Vector2(DrawPos.X, DrawPos.Y),
                        new Vector2(mySecondRing.Width * Angle.X, mySecondRing.Height * Angle.X), mySecondRing, C, Math.Min(JournalAnimationtime, (float)Math.PI / 2));
                }
                else
                {
                    JournalAnimationtime = 0;
                }

                // The third ring fades to nothing at 15 units, the same linear ramp as the others
                // with a shorter reach.
                if (JournalDist < 15)
                {
                    C = Color.White;
                    C.A = (byte)(255 * Math.Max(0, 1 - (JournalDist / 15)));
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAdd( new Vector2(DrawPos.X, DrawPos.Y),
                        new Vector2(myThirdRing.Width * Angle.X, myThirdRing.Height * Angle.X), myThirdRing, C, 0);
                }


                if (JournalDist < 10)
                {

                    // The hint is anchored 0.6 units above the journal, centred horizontally with
                    // its bottom edge on that point.
                    DrawPos = Core.Instance.myDefaultViewPort.Project(CurrentClosest.myPosition + new Vector3(0, .6f, 0), ProjMat, InverseViewMatrix, Matrix.Identity);

                    C = Color.White;
                    // Alpha ramps four times faster than the rings: at distance 9 it is 4 * (1 -
                    // 0.9) = 0.4 of full, and from 7.5 inward it stays fully opaque.
                    C.A = (byte)(255 * Math.Min(1, (4 * (1 - (JournalDist / 10)))));
                    Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlpha( new Vector2(DrawPos.X - (myXButton.Width / 2) * Angle.X, DrawPos.Y - myXButton.Height * Angle.X),
                         new Vector2(myXButton.Width * Angle.X, myXButton.Height * Angle.X), myXButton, C, 0, 0);

                    // A pickup only opens the journal's message when the player is within 10 units
                    // of a target that passed the visibility check.
                    if (myPickupFlag)
                    {
                      Root.Instance.myMessageBoxDatabase.DisplayAsJournal(CurrentClosest.myJournalData.myMessageID);
                    }
                }

            }
            // Cleared whatever happened, so a request made out of range or with no target is not
            // remembered.
            myPickupFlag = false;
        }
        /// <summary>
        /// Scores each candidate as distance times (2 - dot): dead ahead (dot 1) keeps its
        /// distance, while at the cone edge (dot about 0.79) it counts about 1.21 times as far, so
        /// 10 units at the edge scores 12.1 and loses to 11 units dead ahead. Returns null when no
        /// enabled journal lies inside the cone.
        /// </summary>
        private Journal GetClosestJournal(Vector3 aPosition, Vector3 aLookAtDirection)
        {
            aLookAtDirection = Vector3.Normalize(aLookAtDirection);
            

            float Closest = -1;
            int ClosestJournal = -1;
            for (int k = 0; k < myJournals.Count; k++)
            {
                if (myJournals[k].myEnabled)
                {
                    Vector3 Direction = myJournals[k].myPosition - aPosition;
                    float Dot = Vector3.Dot(Vector3.Normalize(Direction), aLookAtDirection);
                    if (Dot > AngleCutOff)
                    {
                        float DistanceD = Direction.Length() * (2 - Dot);
                        // Closest starts at -1, so the ClosestJournal test is what lets the first
                        // candidate in.
                        if ((DistanceD < Closest) || (ClosestJournal == -1))
                        {
                            ClosestJournal = k;
                            Closest = DistanceD;
                        }
                    }
                }
            }
            if (ClosestJournal == -1)
            {
                return null;
            }

            return CullJournal(myJournals[ClosestJournal]);
        }

        /// <summary>
        /// Only the single best candidate is checked; if the portal system reports it hidden,
        /// nothing is targeted even when a slightly worse candidate is visible.
        /// </summary>
        private Journal CullJournal(Journal aJournal)
        {
            CameraInstance Cam = Core.Instance.myLogicRenderer.myScene.CurrentCamera;
            if (Core.Instance.myLogicRenderer.myScene.myPortalManager.IsPointVisible(Cam.myFrustrum,
                                                                                                        Cam.myPosition,
                                                                                                        aJournal.myPosition))
            {
              
                return aJournal;
            }
            return null;
        }

    }

}
