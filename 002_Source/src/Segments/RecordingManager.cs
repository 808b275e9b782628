/*
 * Saves and loads recordings of the segment streams kept by the command handler's segment handler,
 * and replays them frame by frame. RecordingData turns the handler's dictionaries, keyed by live
 * objects, into ones keyed by names or serializable avatar snapshots so BinaryFormatter can write
 * them. Save serializes that snapshot; Load reads it back through a surrogate for framework value
 * types and a binder that limits which types may appear, then installs a new SegmentHandler built
 * from it. Play loads and rewinds the frame counter, Update advances the simulation one frame, and
 * FastForwardTo repeats Update until a target frame.
 */
using System.Collections.Generic;
using System;
using EuphoriaGame.CommandHandler;
using EuphoriaGame.Player;
using Common;
using Common.Triggers;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace EuphoriaGame.Segments
{
    public class RecordingManager
    {
        /// <summary>
        /// The seven single streams are taken over as they are. Keyed streams are re-keyed:
        /// entities and triggers by name, platforms by event name, instances by instance name,
        /// controllers by their avatar's serializable version. Two keys sharing a name make
        /// Dictionary.Add throw, and a controller key that is not a PlayerAvatar makes the cast
        /// throw.
        /// </summary>
        [Serializable]
        public class RecordingData
        {
            public RecordingData(SegmentHandler someSegments)
            {
                mySpawnSegments = someSegments.mySpawnSegments;
                myImageSegments = someSegments.myImageSegments;
                mySpawnedBulletSegments = someSegments.mySpawnedBulletSegments;
                myDestroyedBulletSegments = someSegments.myDestroyedBulletSegments;
                mySpawnedForceSegmentStreams = someSegments.mySpawnedForceSegmentStreams;
                myStopedForceSegmentStreams = someSegments.myStopedForceSegmentStreams;
                myHealthChangeSegments = someSegments.myHealthChangeSegments;
                foreach (KeyValuePair<GameObject_Entity, SegmentStream> kvp in someSegments.myEntityAnimationSegmentStreams)
                {
                    myEntityAnimationSegmentStreams.Add(kvp.Key.myName, kvp.Value);
                }
                foreach (KeyValuePair<GameObject_Entity, SegmentStream> kvp in someSegments.myEntityMovementSegmentStreams)
                {
                    myEntityMovementSegmentStreams.Add(kvp.Key.myName, kvp.Value);
                }
                foreach (KeyValuePair<Controller, SegmentStream> kvp in someSegments.myControllerSegmentStreams)
                {
                    PlayerAvatar av = (PlayerAvatar)kvp.Key;
                    myControllerSegmentStreams.Add(av.mySerializableVersion, kvp.Value);
                }
                foreach (KeyValuePair<Controller, SegmentStream> kvp in someSegments.myControllerMovementSegmentStreams)
                {
                    PlayerAvatar av = (PlayerAvatar)kvp.Key;
                    myControllerMovementSegmentStreams.Add(av.mySerializableVersion, kvp.Value);
                }
                foreach (KeyValuePair<Controller, SegmentStream> kvp in someSegments.myControllerDataSegmentStreams)
                {
                    PlayerAvatar av = (PlayerAvatar)kvp.Key;
                    myControllerDataSegmentStreams.Add(av.mySerializableVersion, kvp.Value);
                }
                foreach (KeyValuePair<Controller, SegmentStream> kvp in someSegments.myTimePointSegments)
                {
                    PlayerAvatar av = (PlayerAvatar)kvp.Key;
                    myTimePointSegments.Add(av.mySerializableVersion, kvp.Value);
                }
                foreach (KeyValuePair<Trigger, SegmentStream> kvp in someSegments.myTriggerSegmentStreams)
                {
                    myTriggerSegmentStreams.Add(kvp.Key.myName, kvp.Value);
                }
                foreach (KeyValuePair<PlatformInstance, SegmentStream> kvp in someSegments.myPlatformSegmentStreams)
                {
                    myPlatformSegmentStreams.Add(kvp.Key.myPlatFormData.myPlatformEventName, kvp.Value);
                }
                foreach (KeyValuePair<Nemesis3D.Instance, SegmentStream> kvp in someSegments.myInstanceSegmentStreams)
                {
                    myInstanceSegmentStreams.Add(kvp.Key.myInstanceName, kvp.Value);
                }

                foreach (KeyValuePair<Nemesis3D.Instance, SegmentStream> kvp in someSegments.myRotateInstanceSegmentStreams)
                {
                    myRotateInstanceSegmentStreams.Add(kvp.Key.myInstanceName, kvp.Value);
                }
            }

            public SegmentStream mySpawnSegments;
            public SegmentStream myImageSegments;

            public SegmentStream mySpawnedBulletSegments;
            public SegmentStream myDestroyedBulletSegments;

            public SegmentStream mySpawnedForceSegmentStreams;
            public SegmentStream myStopedForceSegmentStreams;

            public SegmentStream myHealthChangeSegments;

            public Dictionary<string, SegmentStream> myEntityAnimationSegmentStreams = new Dictionary<string, SegmentStream>();
            public Dictionary<string, SegmentStream> myEntityMovementSegmentStreams = new Dictionary<string, SegmentStream>();
            public Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream> myControllerSegmentStreams = new Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream>();
            public Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream> myControllerMovementSegmentStreams = new Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream>();
            public Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream> myControllerDataSegmentStreams = new Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream>();
            public Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream> myTimePointSegments = new Dictionary<PlayerAvatar.SerializablePlayerAvatar, SegmentStream>();
            public Dictionary<string, SegmentStream> myTriggerSegmentStreams = new Dictionary<string, SegmentStream>();
            public Dictionary<string, SegmentStream> myPlatformSegmentStreams = new Dictionary<string, SegmentStream>();
            public Dictionary<string, SegmentStream> myInstanceSegmentStreams = new Dictionary<string, SegmentStream>();
            public Dictionary<string, SegmentStream> myRotateInstanceSegmentStreams = new Dictionary<string, SegmentStream>();
        }

        /// <summary>
        /// Replaces the live segment handler with the file's contents and restarts at frame 0;
        /// Update must then be called once per frame to replay.
        /// </summary>
        public void Play(string aFilename)
        {
            Load(aFilename);
            Common.Root.Instance.myCurrentFrame = 0;
        }

        /// <summary>
        /// Runs whole simulation frames back to back with no rendering; does nothing when the
        /// current frame is already at or past aFrame.
        /// </summary>
        public void FastForwardTo(int aFrame)
        {
            while (Common.Root.Instance.myCurrentFrame < aFrame)
            {
                Update();
            }
        }

        /// <summary>
        /// Time edit mode is on only for the length of this step and switched off before the frame
        /// counter moves.
        /// </summary>
        public void Update()
        {
            Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = true;
            // Recorded segments for the current frame are applied before any system updates, so
            // the rest of the step simulates from the recorded state.
            Root.Instance.myCommandHandler.Evaluate(Common.Root.Instance.myCurrentFrame, true, false, false);

            Root.Instance.myPlatformHandler.Update(Common.Root.Instance.myFrameTime, false);

            Root.Instance.myCommandHandler.myIngamePlayer.CollectInput(Common.Root.Instance.myFrameTime, false);
            Root.Instance.myBulletManager.GatherInputs();
            Root.Instance.myGameObjects.Update(Common.Root.Instance.myFrameTime);

            // Each system gathers input first, then resolves input, then resolves; several steps
            // here are passed a fixed 1 rather than the frame time.
            Root.Instance.myGameObjects.ResolveDynamicInputs(1);
            Root.Instance.myTimedGameEffects.Update(1);
            Root.Instance.myBulletManager.ResolveInput();

            Root.Instance.myCommandHandler.myIngamePlayer.ResolveInputs(Common.Root.Instance.myFrameTime, false);
            Root.Instance.myGameObjects.ResolveDynamic(Common.Root.Instance.myFrameTime);

            Root.Instance.myBulletManager.Resolve(1);

            Root.Instance.myCommandHandler.myIngamePlayer.Update(Common.Root.Instance.myFrameTime);
            Root.Instance.myCommandHandler.mySegmentHandler.myTimeEditMode = false;

            // Advancing last means an Update plays frame N and leaves the counter at N + 1, the
            // value FastForwardTo compares against.
            Common.Root.Instance.myCurrentFrame++;

        }

        // MonoGame's value types (Vector3...) are not marked serializable as XNA's were: their public fields are
        // written and read in their place.
        class FrameworkValueSurrogate : SurrogateSelector, ISerializationSurrogate
        {
            /// <summary>
            /// Claims every value type defined in the assembly that holds Vector3 and hands every
            /// other type to the base selector.
            /// </summary>
            public override ISerializationSurrogate GetSurrogate(Type aType, StreamingContext aContext, out ISurrogateSelector aSelector)
            {
                aSelector = this;
                return aType.IsValueType && aType.Assembly == typeof(Microsoft.Xna.Framework.Vector3).Assembly ? this : base.GetSurrogate(aType, aContext, out aSelector);
            }

            /// <summary>
            /// Writes each public instance field under its field name; non-public fields are not
            /// written.
            /// </summary>
            public void GetObjectData(object anObject, SerializationInfo anInfo, StreamingContext aContext)
            {
                foreach (FieldInfo field in anObject.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    anInfo.AddValue(field.Name, field.GetValue(anObject));
                }
            }

            /// <summary>
            /// Reads the fields back by the same names. anObject is a boxed value, so
            /// FieldInfo.SetValue changes the box that is then returned.
            /// </summary>
            public object SetObjectData(object anObject, SerializationInfo anInfo, StreamingContext aContext, ISurrogateSelector aSelector)
            {
                foreach (FieldInfo field in anObject.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    field.SetValue(anObject, anInfo.GetValue(field.Name, field.FieldType));
                }
                return anObject;
            }
        }

        // Recordings only hold the game's own types, framework value types and generic collections of them.
        class RecordingBinder : SerializationBinder
        {
            /// <summary>
            /// Every type from these four assemblies is accepted: the game, Common, Nemesis3D and
            /// the framework holding Vector3.
            /// </summary>
            static readonly Assembly[] ourGameAssemblies =
            {
                typeof(RecordingManager).Assembly,
                typeof(Common.Root).Assembly,
                typeof(Nemesis3D.Instance).Assembly,
                typeof(Microsoft.Xna.Framework.Vector3).Assembly
            };

            /// <summary>
            /// Type.GetType is called with throwOnError true, so an unknown type throws; an
            /// allowed-list failure throws before the formatter builds any object of that type.
            /// </summary>
            public override Type BindToType(string anAssemblyName, string aTypeName)
            {
                Type type = Type.GetType(aTypeName + ", " + anAssemblyName, true);
                if (!IsAllowed(type))
                {
                    throw new SerializationException("Type not allowed in a recording: " + type.FullName);
                }
                return type;
            }

            /// <summary>
            /// Arrays are checked by element type, closed generics by each argument and then by
            /// their definition, so List&lt;Vector3&gt; passes while a generic with any rejected
            /// argument fails. Primitives, enums, string and object pass; other types pass only
            /// from the listed assemblies, or from the core library or the assembly holding
            /// LinkedList when they are value types or in System.Collections.Generic.
            /// </summary>
            static bool IsAllowed(Type aType)
            {
                if (aType.IsArray)
                {
                    return IsAllowed(aType.GetElementType());
                }
                if (aType.IsGenericType && !aType.IsGenericTypeDefinition)
                {
                    foreach (Type argument in aType.GetGenericArguments())
                    {
                        if (!IsAllowed(argument))
                        {
                            return false;
                        }
                    }
                    aType = aType.GetGenericTypeDefinition();
                }
                if (aType.IsPrimitive || aType.IsEnum || aType == typeof(string) || aType == typeof(object))
                {
                    return true;
                }
                if (Array.IndexOf(ourGameAssemblies, aType.Assembly) >= 0)
                {
                    return true;
                }
                bool framework = aType.Assembly == typeof(object).Assembly || aType.Assembly == typeof(LinkedList<>).Assembly;
                return framework && (aType.IsValueType || aType.Namespace == "System.Collections.Generic");
            }
        }

        /// <summary>
        /// Creates or overwrites the file. Only the surrogate is set: the binder here overrides
        /// only BindToType, which is used when reading.
        /// </summary>
        public static void Save(string aFilename)
        {
            Stream stream = File.Open(aFilename, FileMode.Create);
            BinaryFormatter bFormatter = new BinaryFormatter();
            bFormatter.SurrogateSelector = new FrameworkValueSurrogate();
            bFormatter.Serialize(stream, new RecordingData(Root.Instance.myCommandHandler.mySegmentHandler));
            stream.Close();
        }
        /// <summary>
        /// The new handler replaces the old one outright, so any segments recorded since the last
        /// load are dropped.
        /// </summary>
        public static void Load(string aFilename)
        {
            Stream stream = File.OpenRead(aFilename);
            BinaryFormatter bFormatter = new BinaryFormatter();
            bFormatter.SurrogateSelector = new FrameworkValueSurrogate();
            bFormatter.Binder = new RecordingBinder();
            Root.Instance.myCommandHandler.mySegmentHandler = new SegmentHandler((RecordingData)bFormatter.Deserialize(stream));
            stream.Close();
        }
    }
}
