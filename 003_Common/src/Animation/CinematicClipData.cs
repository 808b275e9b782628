/*
 * Describes one cinematic clip as camera key frames plus field-of-view, color grading, script and
 * named shader-variable tracks, and turns the camera key frames into densely sampled, time-stamped
 * camera frames. The constructor registers four shader variables, keyed by the static name
 * strings, each with an empty curve and a default value. GenerateData walks the camera key frames
 * segment by segment and samples each Catmull-Rom segment about every 0.1 units, using CurveLength
 * to know when a segment is used up. It stamps each sample with travel time taken from the key
 * frame speeds, then writes those times into the other tracks' key frames and durations.
 * myDuration and myGeneratedKeyFrames are set by GenerateData.
 */
namespace Common.Animation
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;

    public class CinematicClipData
    {
        public string myName;
        /// <summary>
        /// Not serialized; after GenerateData it holds the clip length in seconds, taken from the
        /// summed travel time.
        /// </summary>
        [ContentSerializerIgnore]
        public TimeSpan myDuration;
        public AnimatedCameraData myCamera = new AnimatedCameraData();
        public AnimatedFOVData myFOV = new AnimatedFOVData();
        public AnimatedColorGradingData myColorGrading = new AnimatedColorGradingData();
        public AnimatedScriptData myScripts = new AnimatedScriptData();
        
        /// <summary>
        /// Serialized curves per shader variable, keyed by the static name strings below;
        /// GenerateData indexes their key frames in step with the camera key frames.
        /// </summary>
        public Dictionary<string, AnimatedShaderVariableData> myShaderVariables = new Dictionary<string, AnimatedShaderVariableData>();
        /// <summary>
        /// Not serialized, so its four entries come from the constructor each time a clip is
        /// constructed.
        /// </summary>
        [ContentSerializerIgnore]
        public Dictionary<string, float> myShaderVariablesDefaultValues = new Dictionary<string, float>();
        
        public CinematicClipData()
        {
            // Each name gets a default value here and an empty curve below; Dictionary.Add throws
            // on a repeated key, so the four names must stay distinct.
            myShaderVariablesDefaultValues.Add(DOFNearFocal, -5f);
            myShaderVariablesDefaultValues.Add(DOFFocal, 5f);
            myShaderVariablesDefaultValues.Add(DOFFarFocal, 150f);
            myShaderVariablesDefaultValues.Add(Exposure, 1f);
            
            myShaderVariables.Add(DOFNearFocal, new AnimatedShaderVariableData(new AnimationCurve(), DOFNearFocal));
            myShaderVariables.Add(DOFFocal, new AnimatedShaderVariableData(new AnimationCurve(), DOFFocal));
            myShaderVariables.Add(DOFFarFocal, new AnimatedShaderVariableData(new AnimationCurve(), DOFFarFocal));
            myShaderVariables.Add(Exposure, new AnimatedShaderVariableData(new AnimationCurve(), Exposure));
        }

        /// <summary>
        /// Output of GenerateData: the start frame followed by one frame per sample; null until
        /// GenerateData runs.
        /// </summary>
        [ContentSerializerIgnore]
        public List<CurvedLookAtKeyFrame> myGeneratedKeyFrames;

        /// <summary>
        /// Public static keys read by the constructor, so changing one changes the key that every
        /// clip constructed afterwards uses.
        /// </summary>
        public static string DOFNearFocal = "NearFocalPlane";
        public static string DOFFocal = "FocalPlane";
        public static string DOFFarFocal = "FarFocalPlane";
        public static string Exposure = "AutoExposureAdjustment";

        /// <summary>
        /// Approximates the length of the Catmull-Rom segment from aSecondPoint to aThirdPoint (the
        /// outer points only shape it) by summing ten chord lengths taken at 0.1 steps of the curve
        /// parameter.
        /// </summary>
        public double CurveLength(Vector3 aFirstPoint, Vector3 aSecondPoint, Vector3 aThirdPoint, Vector3 aFourthPoint)
        {
            double curveLength = 0;
            float stepSize = 0.1f;
            float previousElapsedScale = 0;
            // Adding 0.1f in float reaches about 0.9 after eight additions and lands just above 1
            // on the ninth, so the loop covers t from 0 to about 0.9 and the chord after it
            // finishes the segment.
            for (; stepSize < 1; stepSize += 0.1f)
            {
                Vector3 previousPosition = Vector3.CatmullRom(aFirstPoint, aSecondPoint, aThirdPoint, aFourthPoint, previousElapsedScale);
                Vector3 nextPosition = Vector3.CatmullRom(aFirstPoint, aSecondPoint, aThirdPoint, aFourthPoint, stepSize);
                curveLength += (previousPosition - nextPosition).Length();
                previousElapsedScale = stepSize;
            }

            // The last chord, from t = 0.9 to 1, closes the segment and makes ten chords in total.
            Vector3 prevPos = Vector3.CatmullRom(aFirstPoint, aSecondPoint, aThirdPoint, aFourthPoint, 0.9f);
            Vector3 nextPos = Vector3.CatmullRom(aFirstPoint, aSecondPoint, aThirdPoint, aFourthPoint, 1.0f);
            curveLength += (prevPos - nextPos).Length();

            return curveLength;
        }

        /// <summary>
        /// Needs at least one camera key frame, and the FOV, color grading and every
        /// shader-variable curve need at least as many key frames as the camera, because each is
        /// indexed by the camera key frame index i; key frame 0 of those tracks keeps its time.
        /// </summary>
        public void GenerateData()
        {
            List<CurvedLookAtKeyFrame> cameraKeyFrames = new List<CurvedLookAtKeyFrame>();
            double totalLength = 0;
            // The speed carried into the first segment is key frame 0's position speed; after that
            // it is whichever speed the previous segment used.
            double speed = myCamera.myKeyFrames[0].mySpeed;
            CurvedLookAtKeyFrame startFrame = new CurvedLookAtKeyFrame();
            startFrame.myTimeStamp = totalLength;
            startFrame.myPosition = myCamera.myKeyFrames[0].myPosition;
            startFrame.myLookAtPosition = myCamera.myKeyFrames[0].myLookAtPosition;
            startFrame.myUpVector = myCamera.myKeyFrames[0].myUpVector;
            cameraKeyFrames.Add(startFrame);
            double totalTime = 0;
            // Segment i runs from key frame i-1 to key frame i.
            for (int i = 1; i < myCamera.myKeyFrames.Count; ++i)
            {
                CurvedLookAtKeyFrameData previous;
                CurvedLookAtKeyFrameData next;
                CurvedLookAtKeyFrameData current = myCamera.myKeyFrames[i];
                if (i - 1 >= 0)
                {
                    previous = myCamera.myKeyFrames[i - 1];
                }
                else
                {
                    previous = current;
                }

                // At the last key frame there is no following point, so the current key frame
                // stands in for it.
                if (i + 1 < myCamera.myKeyFrames.Count)
                {
                    next = myCamera.myKeyFrames[i + 1];
                }
                else
                {
                    next = current;
                }

                CurvedLookAtKeyFrameData beforePrevious;
                // For the first segment no key frame lies before previous, so one is mirrored as
                // previous minus the step from current to next. Example: previous (0,0,0), current
                // (1,0,0), next (3,0,0) gives (-2,0,0). Speeds and the up vector are copied from
                // previous unchanged.
                if (i - 1 > 0)
                {
                    beforePrevious = myCamera.myKeyFrames[i - 2];
                }
                else
                {
                    beforePrevious = new CurvedLookAtKeyFrameData(previous.mySpeed, previous.myRotationSpeed, previous.myPosition, previous.myLookAtPosition, previous.myUpVector);
                    beforePrevious.myPosition -= (next.myPosition - current.myPosition);
                    beforePrevious.myLookAtPosition -= (next.myLookAtPosition - current.myLookAtPosition);
                }

                // Both the position path and the look-at path are measured, and the longer one
                // drives the sampling below.
                double curveLengthPos = CurveLength(beforePrevious.myPosition, previous.myPosition, current.myPosition, next.myPosition);
                double curveLengthLook = CurveLength(beforePrevious.myLookAtPosition, previous.myLookAtPosition, current.myLookAtPosition, next.myLookAtPosition);
                double curveLength = curveLengthPos > curveLengthLook ? curveLengthPos : curveLengthLook;
                double prevSpeed = speed;
                // The longer path also picks the speed: mySpeed when the position path is longer,
                // myRotationSpeed otherwise, ties included.
                speed = curveLengthPos > curveLengthLook ? current.mySpeed : current.myRotationSpeed;
                if (!double.IsInfinity(curveLength) && !double.IsNaN(curveLength))
                {
                    double maxSpeed = 1.0f;
                    double interpolationStepLength = 0;
                    float stepSize = 0f;
                    float elapsedScale = 0f;
                    Vector3 prevPos = curveLengthPos > curveLengthLook ? previous.myPosition : previous.myLookAtPosition;
                    Vector3 nextPos = Vector3.Zero;
                    // Each outer pass emits one frame. It stops when the summed chord lengths
                    // reach the estimated curve length or when the parameter reaches 1.
                    while (interpolationStepLength < curveLength && elapsedScale < 1)
                    {
                        stepSize = 0f;
                        // Advances the parameter by 0.0001 until the chord from the last emitted
                        // point reaches 0.1 units or the segment ends, so frames are spaced by
                        // distance rather than by parameter.
                        while (stepSize < 0.1f && elapsedScale < 1)
                        {
                            elapsedScale = (float)System.Math.Min(elapsedScale + 0.0001f, 1);

                            if (curveLengthPos > curveLengthLook)
                            {
                                nextPos = Vector3.CatmullRom(beforePrevious.myPosition, previous.myPosition, current.myPosition, next.myPosition, elapsedScale);
                            }
                            else
                            {
                                nextPos = Vector3.CatmullRom(beforePrevious.myLookAtPosition, previous.myLookAtPosition, current.myLookAtPosition, next.myLookAtPosition, elapsedScale);
                            }

                            stepSize = (prevPos - nextPos).Length();
                        }

                        prevPos = nextPos;
                        // Speed blends from the previous segment's speed to this segment's speed
                        // across the segment, and time advances by distance over speed. Example: a
                        // 0.1-unit chord at speed 2 adds 0.05 seconds.
                        maxSpeed = MathHelper.Lerp((float)prevSpeed, (float)speed, elapsedScale);
                        // totalLength gets the same increments as totalTime, so myDuration equals
                        // the final timestamp.
                        totalLength += stepSize / maxSpeed;
                        totalTime += stepSize / maxSpeed;
                        CurvedLookAtKeyFrame cameraFrame = new CurvedLookAtKeyFrame();
                        cameraFrame.myTimeStamp = totalTime;
                        cameraFrame.myPosition = Vector3.CatmullRom(beforePrevious.myPosition, previous.myPosition, current.myPosition, next.myPosition, elapsedScale);
                        cameraFrame.myLookAtPosition = Vector3.CatmullRom(beforePrevious.myLookAtPosition, previous.myLookAtPosition, current.myLookAtPosition, next.myLookAtPosition, elapsedScale);
                        // Rebuilds the up vector to be orthogonal to the view direction: with unit
                        // direction d and interpolated unit up u, normalize(d cross u) cross d
                        // equals u minus its component along d, at unit length.
                        Vector3 direction = Vector3.Normalize(cameraFrame.myLookAtPosition - cameraFrame.myPosition);
                        Vector3 camRight = Vector3.Normalize(Vector3.CatmullRom(beforePrevious.myUpVector, previous.myUpVector, current.myUpVector, next.myUpVector, elapsedScale));
                        Vector3 camUp = Vector3.Normalize(Vector3.Cross(direction, camRight));
                        cameraFrame.myUpVector = Vector3.Cross(camUp, direction);
                        // Overwritten on every sample, so once the segment ends, key frame i of
                        // each track holds the time at which the camera reaches key frame i.
                        myFOV.myAnimation.myKeyFrames[i].myTime = totalTime;
                        myColorGrading.myKeyFrames[i].myTime = totalTime;
                        foreach (KeyValuePair<string, AnimatedShaderVariableData> pair in myShaderVariables)
                        {
                            pair.Value.myAnimation.myKeyFrames[i].myTime = totalTime;
                        }

                        cameraKeyFrames.Add(cameraFrame);
                        interpolationStepLength += stepSize;
                    }
                }
            }

            // The FOV and shader-variable durations become the total camera time; the color
            // grading track's duration is not set here.
            myFOV.myAnimation.myDuration = (float)totalTime;
            foreach (KeyValuePair<string, AnimatedShaderVariableData> pair in myShaderVariables)
            {
                pair.Value.myAnimation.myDuration = (float)totalTime;
            }

            myDuration = TimeSpan.FromSeconds(totalLength);
            myGeneratedKeyFrames = cameraKeyFrames;
        }
    }
}
