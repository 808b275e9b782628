/*
 * Plays XACT sounds through one engine, wave bank and sound bank loaded from fixed content paths,
 * with a single shared listener for 3D placement. If any of the three fails to load, all three are
 * nulled and every play or get call becomes a no-op that returns null. Played cues are tracked in
 * two lists: plain cues, and AudioInstance pairs of cue and emitter. Update must run every frame:
 * it advances the engine, re-applies 3D positioning against the listener, and disposes cues that
 * have stopped. Stop, Pause, Resume and Clear act on every cue still in both lists.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;

namespace EuphoriaGame.Audio
{
    /// <summary>
    /// Pairs a cue with the emitter that gives its position, so Update can re-apply 3D placement
    /// each frame.
    /// </summary>
    public class AudioInstance
    {
        public Cue myCue;
        public AudioEmitter myEmittor;

        public AudioInstance( Cue aCue, AudioEmitter aEmittor)
        {
            myCue = aCue;
            myEmittor = aEmittor;
        }

        public bool IsPlaying()
        {
            return myCue.IsPlaying;
        }

        public void Stop()
        {
            // Stops with AsAuthored, unlike AudioManager.Stop, which uses Immediate.
            if (myCue.IsPlaying || myCue.IsPaused)
                myCue.Stop(AudioStopOptions.AsAuthored);
        }


        public void Dispose()
        {
            // After this, Update sees IsDisposed and only drops the instance from its list.
            myCue.Dispose();
        }

    }
    public class AudioManager
    {
        /// <summary>
        /// Stays null when loading fails; IsValid and every play path test it.
        /// </summary>
        private AudioEngine myEngine = null;
        private SoundBank mySoundBank;
        private WaveBank myWaveBank;

        /// <summary>
        /// Shared by every 3D cue; UpdateListener moves it, and Update applies the new position to
        /// each tracked instance.
        /// </summary>
        AudioListener myListener = new AudioListener();

        /// <summary>
        /// 2D cues started by PlaySound and PlayAndGetSound; Update disposes each once it is
        /// stopped.
        /// </summary>
        List<Cue> myActiveCues = new List<Cue>();
        List<AudioInstance> myActiveInstances = new List<AudioInstance>();

        public void Clear()
        {
            // Disposes without stopping first. Both lists end empty, so Update has nothing left to
            // process.
            for (int i = 0; i < myActiveInstances.Count; i++)
            {
                myActiveInstances[i].Dispose();
            }
            myActiveInstances.Clear();

            for (int i = 0; i < myActiveCues.Count; i++)
            {
                myActiveCues[i].Dispose();
            }

            myActiveCues.Clear();
        }

        public void UpdateSoundLevel()
        {
            if (myEngine != null)
            {
                // Volume is set on the "Global" category, so it applies to every cue in that
                // category whichever method started it.
                AudioCategory lCategory = myEngine.GetCategory("Global");
                lCategory.SetVolume(Root.Instance.GlobalOptionsData.mySoundLevel);
            }
        }

        public AudioManager()
        {
            //if the engine fails to be created we continue
            //very often this is just because a soundcard was not found
            try
            {
                // Engine, then wave bank, then sound bank, because both banks take the engine.
                myEngine = new AudioEngine(@"content/Audio/sounds.xgs");
                myWaveBank = new WaveBank(myEngine, @"content/Audio/Wave Bank.xwb");
                mySoundBank = new SoundBank(myEngine, @"content/Audio/Sound Bank.xsb");
            }
            catch (Exception) { myEngine = null; myWaveBank = null; mySoundBank = null; }

            //Set up the listener for 3d sound
            myListener.Position = Vector3.Zero;
            myListener.Forward = Vector3.Forward;
            myListener.Up = Vector3.Up;
            myListener.Velocity = Vector3.Zero;
        }

        public bool IsValid()
        {
            return myEngine != null;
        }

        /// <summary>
        /// Call before Update so that frame's Apply3D uses the new position.
        /// </summary>
        public void UpdateListener(Vector3 aPosition, Vector3 aForwardVector, Vector3 aUpVector, Vector3 aVelocity)
        {
            myListener.Position = aPosition;
            myListener.Forward = aForwardVector;
            myListener.Up = aUpVector;
            myListener.Velocity = aVelocity;
        }

        /// <summary>
        /// Returns the cue while Update still owns it: once it stops it is disposed and removed, so
        /// callers must check IsDisposed before touching it. If Play throws, the cue is returned
        /// but not tracked.
        /// </summary>
        public Cue PlayAndGetSound(string soundName)
        {
            if (myEngine == null)
                return null;

            Cue lCue = null;
            try
            {
                lCue = mySoundBank.GetCue(soundName);
            }
            //if we look for a sound that has not been loaded or is weird
            //just return
            catch (InvalidOperationException) { return null; }
            catch (ArgumentNullException) { return null; }
            catch (ArgumentException) { return null; }

            try
            {
                lCue.Play();
                myActiveCues.Add(lCue);
            }
            catch (InvalidOperationException) { }

            return lCue; 
        }

        /// <summary>
        /// Neither plays nor tracks the cue, so the caller must play it and dispose of it.
        /// </summary>
        public Cue GetSound(string soundName)
        {
            if (myEngine == null)
                return null;

            Cue lCue = null;
            try
            {
                lCue = mySoundBank.GetCue(soundName);
            }
            //if we look for a sound that has not been loaded or is weird
            //just return
            catch (InvalidOperationException) { return null; }
            catch (ArgumentNullException) { return null; }
            catch (ArgumentException) { return null; }

            return lCue;
        }

        public void PlaySound(string soundName)
        {
            if (myEngine != null)
            {
                Cue lCue = null;
                try
                {
                    lCue = mySoundBank.GetCue(soundName);
                }
                //if we look for a sound that has not been loaded or is weird
                //just return
                catch (InvalidOperationException) { return; }
                catch (ArgumentNullException) { return; }
                catch (ArgumentException) { return; }

                if (lCue != null)
                {
                    try
                    {
                        lCue.Play();
                        myActiveCues.Add(lCue);
                    }
                    catch (InvalidOperationException) { }
                }
            }
        }

        public void Stop()
        {
            for (int i = 0; i < myActiveInstances.Count; i++)
            {
                // Skips cues that are already disposed, stopped or stopping. This keeps Stop from
                // being called twice on one cue.
                if (!myActiveInstances[i].myCue.IsDisposed && !myActiveInstances[i].myCue.IsStopped && !myActiveInstances[i].myCue.IsStopping)
                    myActiveInstances[i].myCue.Stop(AudioStopOptions.Immediate);
            }

            for (int i = 0; i < myActiveCues.Count; i++)
            {
                if (!myActiveCues[i].IsDisposed && !myActiveCues[i].IsStopped && !myActiveCues[i].IsStopping)
                    myActiveCues[i].Stop(AudioStopOptions.Immediate);
            }
        }

        public void Pause()
        {
            for (int i = 0; i < myActiveInstances.Count; i++)
            {
                if (myActiveInstances[i].myCue.IsPlaying || myActiveInstances[i].myCue.IsPaused)
                    myActiveInstances[i].myCue.Pause();
            }

            for (int i = 0; i < myActiveCues.Count; i++)
            {
                if (myActiveCues[i].IsPlaying || myActiveCues[i].IsPaused)
                    myActiveCues[i].Pause();
            }
        }

        public void Resume()
        {
            for (int i = 0; i < myActiveInstances.Count; i++)
            {
                // Only paused cues are resumed. A cue that was stopped while paused stays stopped.
                if (myActiveInstances[i].myCue.IsPaused)
                    myActiveInstances[i].myCue.Resume();
            }

            for (int i = 0; i < myActiveCues.Count; i++)
            {
                if (myActiveCues[i].IsPaused)
                    myActiveCues[i].Resume();
            }
        }

        public void Update(float aElapsedTime)
        {
            if (myEngine != null)
                myEngine.Update();

            // Walks backwards so RemoveAt(i) does not shift entries that have not been visited
            // yet.
            for (int i = myActiveInstances.Count-1; i >= 0; i--)
            {
                //remove the cues once they have been played
                if (myActiveInstances[i].myCue.IsStopped)
                {
                    myActiveInstances[i].Dispose();
                    myActiveInstances.RemoveAt(i);
                }
                else if (myActiveInstances[i].myCue.IsDisposed)
                {
                    myActiveInstances.RemoveAt(i);
                }
                else
                {
                    // Still-playing instances get fresh 3D settings every frame, so a moving
                    // listener is reflected even though the emitter never moves.
                    myActiveInstances[i].myCue.Apply3D(myListener, myActiveInstances[i].myEmittor); 
                }
            }

            for (int i = myActiveCues.Count-1; i >= 0; i--)
            {
                //remove the cues once they have been played
                if (myActiveCues[i].IsStopped)
                {
                    myActiveCues[i].Dispose();
                    myActiveCues.RemoveAt(i);
                }
                else if (myActiveCues[i].IsDisposed)
                {
                    myActiveCues.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Unlike PlaySound3D, the caller gets no handle, so the sound can only be stopped through
        /// Stop or Clear.
        /// </summary>
        public void PlaySound3DFireAndForget(string aSoundName, Vector3 aPosition)
        {
            if (myEngine != null)
            {
                Cue lCue = null;
                try
                {
                    lCue = mySoundBank.GetCue(aSoundName);
                }
                //if we look for a sound that has not been loaded or is weird
                //just return
                catch (InvalidOperationException) { return; }
                catch (ArgumentNullException) { return; }
                catch (ArgumentException) { return; }

                //Set up the emitter
                AudioEmitter lEmitter = new AudioEmitter();
                lEmitter.Position = aPosition;
                lEmitter.Up = Vector3.Up;
                lEmitter.Forward = Vector3.Forward;
                lEmitter.Velocity = Vector3.Zero;
                lEmitter.DopplerScale = 0.1f;

                // Added before Play, so the instance stays tracked even if Play throws.
                myActiveInstances.Add(new AudioInstance(lCue, lEmitter));
                // 3D settings are applied before Play so the cue starts at the emitter's position.
                lCue.Apply3D(myListener, lEmitter);
                try
                {
                    lCue.Play();
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Returns null if there is no engine, if the name is null or unknown, or if Play throws.
        /// In the last case the instance has already been added to myActiveInstances and stays
        /// there.
        /// </summary>
        public AudioInstance PlaySound3D(string aSoundName, Vector3 aPosition)
        {
            if (myEngine == null)
                return null;
            if (aSoundName == null)
                return null;

            Cue lCue = null;
            try
            {
                lCue = mySoundBank.GetCue(aSoundName);
            }
            //if we look for a sound that has not been loaded or is weird
            //just return
            catch (InvalidOperationException) { return null; }
            catch (ArgumentNullException) { return null; }
            catch (ArgumentException) { return null; }

            //Set up the emitter
            AudioEmitter lEmitter = new AudioEmitter();
            lEmitter.Position = aPosition;
            lEmitter.Up = Vector3.Up;
            lEmitter.Forward = Vector3.Forward;
            lEmitter.Velocity = Vector3.Zero;
            lEmitter.DopplerScale = 0.1f;

            AudioInstance lInstance = new AudioInstance(lCue, lEmitter);
            myActiveInstances.Add(lInstance);
            lCue.Apply3D(myListener, lEmitter);
            try
            {
                lCue.Play();
            }
            catch (InvalidOperationException) { return null; }

            return lInstance;
        }
    }
}
