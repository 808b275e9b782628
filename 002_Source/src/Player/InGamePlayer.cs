/*
 * Owns one player's timeline avatars, the camera and input bound to the active avatar, and the
 * time-point budget that pays for spawning new timelines and for acceleration. Avatars sit in
 * myAvatars in spawn order: myCurrentAvatar selects the one myPlayerAvatar returns, and
 * myMaxCurrentAvatar tracks the newest index. Spawning or removing an avatar moves both counters
 * and rebinds camera and input. Score and cost changes are pushed to a TimeBarHandler registered
 * with the GUI and recorded through the command handler. Per simulated frame, CollectInput,
 * ResolveInputs, Update and IntersectAreaTriggers each walk the avatars in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Nemesis3D;
using EuphoriaGame.Player;
using EuphoriaGame.Gui;
using Nemesis3D.Effects;
using EuphoriaGame.TimedEffects;

namespace EuphoriaGame.Player
{
    public class InGamePlayer
    {
        public List<PlayerAvatar> myAvatars = new List<PlayerAvatar>();
        public PlayerInput myPlayerInput;
        /// <summary>
        /// Index read by myPlayerAvatar; IntersectAreaTriggers rewrites it while looping.
        /// </summary>
        public int myCurrentAvatar;
        /// <summary>
        /// Index of the newest avatar, also used as the number at the end of its name.
        /// </summary>
        public int myMaxCurrentAvatar;
        /// <summary>
        /// Frame at construction; time editing cannot step back to or before it.
        /// </summary>
        public int mySpawnFrame;
        public PlayerCamera myPlayerCamera;
        public PlayerIndex myPlayerIndex;
        /// <summary>
        /// Time points left. Spawning and acceleration spend them, and the time-edit exit
        /// recomputes them from myInitialTimeScore.
        /// </summary>
        public float myTimeScore = 525.0f;
        /// <summary>
        /// Points per second of acceleration.
        /// </summary>
        private const float myTimeAccScore = 2.0f;
        /// <summary>
        /// Fixed part of a spawn's cost.
        /// </summary>
        private const float mySpawnCost = 10.0f;
        /// <summary>
        /// Points per second of timeline distance added to a spawn's cost.
        /// </summary>
        private const float mySpawnTimeCost = 2.0f;
        public float myInitialTimeScore = 525.0f;

        private Vector3 myStartDir;

        public string myDeathCause = "";
        private SpriteFont myMessageFont;
        private string mySpawnFailMessage = "Insufficient TimePoints";
        private string mySpawnFailMaxMessage = "Max Timeline count reached";
        /// <summary>
        /// Reduced by Intersects outside time edit mode; Update fails once it drops below 0.
        /// </summary>
        private int myHealth = 10;

        private TimeBarHandler myTimeBarHandler;

        /// <summary>
        /// The getter indexes myAvatars by myCurrentAvatar; the setter is empty.
        /// </summary>
        public PlayerAvatar myPlayerAvatar { get { return myAvatars[myCurrentAvatar]; } protected set { } }

        public InGamePlayer(PlayerIndex aPlayerIndex, Common.LevelWrapper aLevel)
        {
            // Registers itself as the global player before building avatar 0, named "player" +
            // index + "NR0".
            Root.Instance.thePlayer = this;
            myCurrentAvatar = 0;
            myMaxCurrentAvatar = 0;
            myAvatars.Add(new PlayerAvatar(aLevel.myStartPoint, aLevel.myStartPoint, Vector3.Zero, false, "player" + aPlayerIndex.ToString() + "NR" + myMaxCurrentAvatar, aPlayerIndex, false));
            myPlayerCamera = new PlayerCamera(myPlayerAvatar);
            myPlayerInput = new PlayerInput(aPlayerIndex, myPlayerAvatar, myPlayerCamera, this);
            myPlayerIndex = aPlayerIndex;
            mySpawnFrame = Common.Root.Instance.myCurrentFrame;
            myMessageFont = Root.Instance.myContentManager.Load<SpriteFont>("Gfx//fonts//TimeFont");
            myTimeBarHandler = new TimeBarHandler(this, aLevel.myEnData);
            // The time bar is a GUI component; SetTimeScore and SetTimeCost feed it.
            Root.Instance.myGuiManager.myComponents.Add(myTimeBarHandler);
            // Twelve tints, each lerped 25% toward white; Update indexes them by avatar position.
            myAvatarColors = new Color[12];
            float lerpValue = 0.25f;
            myAvatarColors[0] = Color.Lerp(Color.Red, Color.White, lerpValue);
            myAvatarColors[1] = Color.Lerp(Color.Green, Color.White, lerpValue);
            myAvatarColors[2] = Color.Lerp(Color.Blue, Color.White, lerpValue);
            myAvatarColors[3] = Color.Lerp(Color.Magenta, Color.White, lerpValue);
            myAvatarColors[4] = Color.Lerp(Color.Cyan, Color.White, lerpValue);
            myAvatarColors[5] = Color.Lerp(Color.Pink, Color.White, lerpValue);
            myAvatarColors[6] = Color.Lerp(Color.Black, Color.White, lerpValue);
            myAvatarColors[7] = Color.Lerp(Color.Crimson, Color.White, lerpValue);
            myAvatarColors[8] = Color.Lerp(Color.GreenYellow, Color.White, lerpValue);
            myAvatarColors[9] = Color.Lerp(Color.Orange, Color.White, lerpValue);
            myAvatarColors[10] = Color.Lerp(Color.Navy, Color.White, lerpValue);
            myAvatarColors[11] = Color.Lerp(Color.MediumVioletRed, Color.White, lerpValue);
        }

        public void ChangeHealth(int aHealthChange)
        {
            myHealth += aHealthChange;
        }

        public void SetStartDirection(Vector3 aStartDir)
        {
            myStartDir = aStartDir;
            // Only the first avatar is turned and force-started, and only if one exists; the
            // direction is stored either way.
            if (myAvatars.Count != 0)
            {
                myAvatars[0].SetDirection(aStartDir);
                myAvatars[0].myAvatar.ForceStart();
                myPlayerCamera.SetDirection(aStartDir);
            }
        }

        public void SpawnNewAvatar()
        {
            // Position and avatar are read before the counters change, since myPlayerAvatar
            // depends on myCurrentAvatar.
            Vector3 myLastPos = myPlayerAvatar.myPosition;
            PlayerAvatar myLastPlayer = myPlayerAvatar;


            Core.Instance.myLogicRenderer.AddPostEffect(new AvatarSpawnEffect(myLastPos), false);
            myCurrentAvatar++;
            myMaxCurrentAvatar++;

            // Reuses a registered controller with the new avatar's name if one exists, resetting
            // it to the old avatar's position, velocity and in-air state. Otherwise a new avatar
            // is built from the same state.
            PlayerAvatar newAvatar = Root.Instance.myEntities.GetController("player" + myPlayerIndex.ToString() + "NR" + myMaxCurrentAvatar) as PlayerAvatar;
            if (newAvatar == null)
            {
                myAvatars.Add(new PlayerAvatar(myLastPos, myLastPos, myLastPlayer.myVelocity, myLastPlayer.mysIsInAirFlag, "player" + myPlayerIndex.ToString() + "NR" + myMaxCurrentAvatar, myPlayerIndex, false));
            }
            else
            {
                newAvatar.Reset(myLastPos, myLastPos, myLastPlayer.myVelocity, myLastPlayer.mysIsInAirFlag);
                myAvatars.Add(newAvatar);
            }
            // The new avatar is appended last. Camera and input reach it only when myCurrentAvatar
            // equals its index, as it does when both counters matched the last index before the
            // call.
            myPlayerCamera.SetAvatar(myPlayerAvatar);
            myPlayerInput.SetAvatar(myPlayerAvatar);
        }

        public void RemoveLastAvatar()
        {
            Core.Instance.myLogicRenderer.AddPostEffect(new AvatarDeSpawnEffect(myPlayerAvatar.myPosition), false);
            string avatarKey = myPlayerAvatar.myKeys;
            // An avatar whose key ends in "_TP" passes its attached instances to the previous
            // avatar, and its key is added to that avatar after removal.
            if (avatarKey != null && avatarKey.EndsWith("_TP"))
            {
                foreach (KeyValuePair<Instance, int> iter in myPlayerAvatar.myAttachedInstances)
                {
                    myAvatars[myMaxCurrentAvatar - 1].AttachInstance(iter.Value, iter.Key);
                }
            }
            myPlayerAvatar.Delete();
            myCurrentAvatar--;
            myMaxCurrentAvatar--;

            // Removes the old last index. For example, with three avatars and both counters at 2,
            // avatar 2 is deleted, the counters drop to 1 and RemoveAt(2) runs.
            myAvatars.RemoveAt(myMaxCurrentAvatar + 1);

            myPlayerCamera.SetAvatar(myPlayerAvatar);
            myPlayerInput.SetAvatar(myPlayerAvatar);
            if (avatarKey != null && avatarKey.EndsWith("_TP"))
            {
                myPlayerAvatar.AddKey(avatarKey);
            }
        }

        public void SetTimeScore(float aValue)
        {
            myTimeScore = aValue;
            myTimeBarHandler.UpdateCurrentTimePoint(myTimeScore);
        }

        public void SetTimeCost(float aValue)
        {
            // Previews the spawn cost for aValue frames; with a frame time of 0.02 s, 100 frames
            // cost 10 + 100 * 0.02 * 2 = 14 points.
            myTimeBarHandler.UpdateCost(mySpawnCost + aValue * Common.Root.Instance.myFrameTime * mySpawnTimeCost);
        }

        public float GetTimePointPercentage()
        {
            // Fraction of the starting budget left, e.g. 262.5 of 525 gives 0.5.
            return myTimeScore / myInitialTimeScore;
        }

        public bool UseAcceleration(float aElapsedTime)
        {
            // The cost is 2 points per second and must be strictly below the score, e.g. 0.5 s
            // costs 1 point. On failure a sound plays and nothing is deducted.
            if ((myTimeAccScore * aElapsedTime) < myTimeScore)
            {
                float tUsedValue = myTimeAccScore * aElapsedTime;
                SetTimeScore(myTimeScore - tUsedValue);
                Root.Instance.myCommandHandler.UpdateTimePoints(myPlayerAvatar, tUsedValue);
                return true;
            }
            Root.Instance.myAudioManager.PlaySound("TimeAcceleration Failed");
            return false;
        }

        public SpawnResposnes SpawnCharacter(float aTimeLineDifference)
        {
            float tSpawnCost = mySpawnCost + aTimeLineDifference * Common.Root.Instance.myFrameTime * mySpawnTimeCost;
            // The limit is checked before the cost: spawning is refused once the newest index is
            // above 10.
            if (myMaxCurrentAvatar > 10)
            {
                return SpawnResposnes.MAX_REACHED;
            }
            // The cost must be strictly less than the score. The avatar's time points after the
            // current frame are truncated before the cost is recorded.
            if (tSpawnCost < myTimeScore)
            {
                SetTimeScore(myTimeScore - tSpawnCost);
                Root.Instance.myCommandHandler.TruncateTimePoints(myPlayerAvatar, Common.Root.Instance.myCurrentFrame);
                Root.Instance.myCommandHandler.UpdateTimePoints(myPlayerAvatar, tSpawnCost);
                return SpawnResposnes.SUCCESS;
            }
            return SpawnResposnes.NO_TIMEPOINTS;
        }

        public void SpawnFailed(SpawnResposnes response)
        {
            // Any response other than NO_TIMEPOINTS shows the max-timeline text. The text is
            // centred horizontally on the back buffer and vertically on 630 / 2.
            if (response == SpawnResposnes.NO_TIMEPOINTS)
            {
                Root.Instance.myTimedEffects.Add(
                    new BlinkingTextEffect(4.0f, new Vector2(Core.Instance.myDevice.PresentationParameters.BackBufferWidth, 630) / 2 - myMessageFont.MeasureString(mySpawnFailMessage) / 2,
                        myMessageFont, mySpawnFailMessage, 2.0f));
            }
            else
                Root.Instance.myTimedEffects.Add(
                    new BlinkingTextEffect(4.0f, new Vector2(Core.Instance.myDevice.PresentationParameters.BackBufferWidth, 630) / 2 - myMessageFont.MeasureString(mySpawnFailMaxMessage) / 2,
                        myMessageFont, mySpawnFailMaxMessage, 2.0f));
        }

        public void TimeWarpFailed()
        {
            // Throttles the message: it shows only when more than 2 seconds have passed since the
            // last one, or when the current time has moved before it, e.g. after rewinding.
            if (myLastTimeScale + 2.0f < Common.Root.Instance.myCurrentTime || Common.Root.Instance.myCurrentTime < myLastTimeScale)
            {
                Root.Instance.myTimedEffects.Add(
                    new BlinkingTextEffect(2.0f, new Vector2(1120, 630) / 2 - myMessageFont.MeasureString(mySpawnFailMessage) / 2,
                        myMessageFont, mySpawnFailMessage, 2.0f));
                myLastTimeScale = Common.Root.Instance.myCurrentTime;
            }
        }

        private float myLastTimeScale;

        public void IntersectAreaTriggers(float aCurrentTime, bool aFlag, bool aIsGoingForward)
        {
            // The container updates before any avatar is tested.
            Common.Root.Instance.myAreaTriggerContainer.Update(aCurrentTime, aFlag, aIsGoingForward);
            for (int i = 0; i < myAvatars.Count; ++i)
            {
                // Each avatar is made current in turn, so myPlayerAvatar returns avatar i during
                // its test and the last avatar afterwards.
                this.myCurrentAvatar = i;
                Common.Root.Instance.myAreaTriggerContainer.Intersect(myAvatars[i].myPosition, aFlag, myAvatars[i].myKeys, myAvatars[i].mysIsActionFlag, aCurrentTime);
                // Clears the action flag once tested, so one action press is used by one
                // intersection pass.
                myAvatars[i].mysIsActionFlag = false;
            }
        }

        public bool Intersects(Vector3 aStartPosition, Vector3 aEndPosition, int aDamage)
        {
            // Only the first avatar hit counts. Damage is applied and recorded only outside time
            // edit mode, so time editing never changes health here.
            for (int i = 0; i <= myMaxCurrentAvatar; ++i)
            {
                if (myAvatars[i].Intersects(aStartPosition, aEndPosition))
                {
                    if (!Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode)
                    {
                        myHealth -= aDamage;
                        Root.Instance.myCommandHandler.mySegmentHandler.AddHealthChange(-aDamage);
                    }
                    return true;
                }
            }
            return false;
        }

        public Color[] myAvatarColors;

        public bool Update(float aElapsedTime)
        {
            // Health of exactly 0 still counts as alive.
            if (myHealth < 0)
                return false;
            bool tCurrentAvatar = false;
            for (int i = 0; i < myAvatars.Count; ++i)
            {
                myAvatars[i].SetTint(myAvatarColors[i]);
                // The newest avatar gets its tint with alpha 0 and is updated as the current one.
                if (i == myAvatars.Count - 1)
                {
                    tCurrentAvatar = true;
                    myAvatars[i].SetTint(new Color((int)myAvatarColors[i].R, (int)myAvatarColors[i].G, (int)myAvatarColors[i].B, 0));
                }
                myPlayerAvatar = myAvatars[i];
                // Stops at the first avatar that fails and keeps its death cause; later avatars
                // and the camera are then not updated.
                if (!myAvatars[i].Update(aElapsedTime, tCurrentAvatar))
                {
                    myDeathCause = myAvatars[i].myDeathCause;
                    return false;
                }
            }

            myPlayerCamera.Update(aElapsedTime);
            return true;
        }

        public void ResolveInputs(float aElapsedTime, bool myHandleInput)
        {
            for (int i = 0; i < myAvatars.Count; ++i)
            {
                // Every avatar resolves with the same elapsed time.
                myAvatars[i].Resolve(aElapsedTime);
            }
        }

        public void CollectInput(float aElapsedTime, bool myHandleInput)
        {
            // With false nothing is gathered; TimeScaleMode passes false.
            if (myHandleInput)
            {
                for (int i = 0; i < myAvatars.Count; ++i)
                {
                    myAvatars[i].GatherInput();
                    // The newest avatar gets no PhysMove here; myPlayerInput.Update runs once
                    // after the loop.
                    if (i < myAvatars.Count - 1)
                        myAvatars[i].PhysMove(aElapsedTime);
                }
                myPlayerInput.Update(aElapsedTime);
            }
        }
    }
}
