/*
 * Queues 2D text and image draw requests into one of two DebugRenderPackage buffers rather than
 * drawing them, so a consumer can take a filled package with GetPackage while new requests go into
 * the other one. Every Draw method builds a TextToRender or ImageToRender value and appends it to
 * a list picked by blend kind (opaque, alpha, alpha without premultiply, additive, additive text)
 * and by layer index. Methods ending in Scale first multiply position, and in most cases size, by
 * myGUIResolutionScale, which maps a 1920x1080 reference layout onto the current back buffer.
 * Short overloads fill in defaults and forward to fuller ones.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Common;

using Nemesis3D;

namespace Nemesis3D
{
    public class DebugRendererCollector : DebugRenderer, Common.DebugRenderer
    {
        /// <summary>
        /// Resolved on every access, so a Draw call made after GetPackage flips the index writes
        /// into the other buffer.
        /// </summary>
        private DebugRenderPackage myActivePackage { get { return myDebugPackages[myCurrentThreadingFrame]; } }

        /// <summary>
        /// Reference layout size that scaled coordinates are authored against; the scale is back
        /// buffer size divided by this.
        /// </summary>
        private Vector2 myGUIResolution = new Vector2(1920, 1080);
        /// <summary>
        /// Per-axis factor applied by ConvertToGUI and the Scale methods; it only changes when one
        /// of the Calculate methods runs, so a back buffer resize needs one of them called again.
        /// </summary>
        public Vector2 myGUIResolutionScale;

        /// <summary>
        /// Two packages used as a double buffer: one is filled by Draw calls while the other is
        /// handed out by GetPackage.
        /// </summary>
        public DebugRenderPackage[] myDebugPackages = new DebugRenderPackage[2];
        /// <summary>
        /// Index of the package being filled; it only ever holds 0 or 1 because GetPackage toggles
        /// it with XOR.
        /// </summary>
        private int myCurrentThreadingFrame = 0;

        private SpriteFont myDebugFont;

        /// <summary>
        /// Needs Core.Instance content and graphics device to exist already, because it loads the
        /// font and reads the back buffer size here.
        /// </summary>
        public DebugRendererCollector()
        {
            myDebugFont = Core.Instance.myContent.Load<SpriteFont>("DebugFont");

            myDebugPackages[0] = new DebugRenderPackage();
            myDebugPackages[1] = new DebugRenderPackage();

            // Sets the scale now, so Scale methods called before any resize still get a valid
            // factor instead of a zero vector.
            CalculateResolutionScaleFrontEnd();
        }


        /// <summary>
        /// Scales each axis on its own: a 1280x720 back buffer gives 1280/1920 and 720/1080, both
        /// about 0.667, while 1920x1200 gives (1.0, about 1.111), which stretches the layout
        /// vertically.
        /// </summary>
        public void CalculateResolutionScaleFrontEnd()
        {
            myGUIResolutionScale = new Vector2(
                Core.Instance.myDevice.PresentationParameters.BackBufferWidth / myGUIResolution.X,
                Core.Instance.myDevice.PresentationParameters.BackBufferHeight / myGUIResolution.Y);
        }

        public void CalculateResolutionScale()
        {
            myGUIResolutionScale = new Vector2(
                Core.Instance.myDevice.PresentationParameters.BackBufferWidth / myGUIResolution.X,
                Core.Instance.myDevice.PresentationParameters.BackBufferWidth / myGUIResolution.X);
        }

        /// <summary>
        /// Maps a point from reference layout to back buffer pixels; with a 1280x720 back buffer,
        /// (960, 540) becomes (640, 360).
        /// </summary>
        public Vector2 ConvertToGUI(Vector2 aPoint)
        {
            return aPoint * myGUIResolutionScale;
        }

        /// <summary>
        /// Inverse of ConvertToGUI, dividing by the same factor; with a zero scale component the
        /// result holds infinities or NaN.
        /// </summary>
        public Vector2 ConvertToNative(Vector2 aPoint)
        {
            return aPoint / myGUIResolutionScale;
        }

        /// <summary>
        /// Hands out the package filled so far and switches filling to the other one. Starting at
        /// index 0, the first call returns package 0 and leaves the index at 1, the second returns
        /// package 1 and sets it back to 0.
        /// </summary>
        public DebugRenderPackage GetPackage()
        {
            DebugRenderPackage package = myActivePackage;
            // The package is read before the flip; swapping these two lines would return the
            // buffer that is about to be filled.
            myCurrentThreadingFrame ^= 1;
            return package;
        }

        /// <summary>
        /// Queues unscaled text on layer 0 of the normal text lists with a glyph scale of one.
        /// </summary>
        public void DrawText(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor)
        {
            TextToRender textToRender;
            textToRender.myColor    = aColor;
            textToRender.myFont     = aFont;
            textToRender.myPosition = aPosition;
            textToRender.myText     = aText;
            textToRender.myScale = Vector2.One;

            myActivePackage.myTextToRender[0].Add(textToRender);
        }

        /// <summary>
        /// Scales both where the text goes and how large its glyphs are, so with a factor of (2, 2)
        /// text given at (100, 50) lands at (200, 100) drawn twice as big.
        /// </summary>
        public void DrawTextScale(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor)
        {
            TextToRender textToRender;
            textToRender.myColor = aColor;
            textToRender.myFont = aFont;
            textToRender.myPosition = aPosition * myGUIResolutionScale;
            textToRender.myText = aText;
            textToRender.myScale = myGUIResolutionScale;

            myActivePackage.myTextToRender[0].Add(textToRender);
        }

        /// <summary>
        /// The layer picks which list inside myTextToRender gets the entry, so aLayer must be a
        /// valid index into that array or the indexer throws.
        /// </summary>
        public void DrawText(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor, int aLayer)
        {
            TextToRender textToRender;
            textToRender.myColor    = aColor;
            textToRender.myFont     = aFont;
            textToRender.myPosition = aPosition;
            textToRender.myText     = aText;
            textToRender.myScale = Vector2.One;

            myActivePackage.myTextToRender[aLayer].Add(textToRender);
        }
        
        /// <summary>
        /// Same values as DrawText, but it goes into the separate additive text list on layer 0.
        /// </summary>
        public void DrawTextAddidative(Vector2 aPosition, string aText, SpriteFont aFont, Color aColor)
        {
            TextToRender textToRender;
            textToRender.myColor = aColor;
            textToRender.myFont = aFont;
            textToRender.myPosition = aPosition;
            textToRender.myText = aText;
            textToRender.myScale = Vector2.One;

            myActivePackage.myAddidativeTextToRender[0].Add(textToRender);
        }



        /// <summary>
        /// Queues an unscaled opaque image on layer 0 with no rotation, origin or start offset; the
        /// UV size equals the screen size.
        /// </summary>
        public void DrawImageOpaque(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor)
        {
            ImageToRender imageToRender;
            imageToRender.myColor      = aColor;
            imageToRender.myPosition   = aPosition;
            imageToRender.mySize       = aSize;
            imageToRender.myUVSize     = aSize;
            imageToRender.myTexture    = aTexture;
            imageToRender.myRotation   = 0.0f;
            imageToRender.myStart      = Vector2.Zero;
            imageToRender.myHasOrigin  = false;
            myActivePackage.myImagesToRenderOpaque[0].Add(imageToRender);
        }

        /// <summary>
        /// Position and screen size are scaled while the UV size keeps the unscaled aSize; with a
        /// factor of 2, a 100x50 image at (10, 10) covers 200x100 at (20, 20) with a UV size of
        /// 100x50.
        /// </summary>
        public void DrawImageOpaqueScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            imageToRender.myUVSize = aSize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = 0.0f;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderOpaque[0].Add(imageToRender);
        }
        
        /// <summary>
        /// Unlike DrawImageOpaqueScale, the UV size is the whole texture size in pixels, whatever
        /// aSize is.
        /// </summary>
        public void DrawImageOpaqueScaleFixed(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            // Reads aTexture.Width and Height, so a null texture throws here before anything is
            // queued.
            imageToRender.myUVSize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = 0.0f;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderOpaque[0].Add(imageToRender);
        }

        /// <summary>
        /// Same as the basic opaque overload, but with a start offset taken from aStart.
        /// </summary>
        public void DrawImageOpaque(Vector2 aPosition, Vector2 aSize, Vector2 aStart, Texture2D aTexture, Color aColor)
        {
            ImageToRender imageToRender;
            imageToRender.myColor      = aColor;
            imageToRender.myPosition   = aPosition;
            imageToRender.mySize       = aSize;
            imageToRender.myUVSize     = aSize;
            imageToRender.myTexture    = aTexture;
            imageToRender.myRotation   = 0.0f;
            imageToRender.myStart      = aStart;
            imageToRender.myHasOrigin  = false;
            myActivePackage.myImagesToRenderOpaque[0].Add(imageToRender);
        }

        /// <summary>
        /// Full form of the non-premultiplied alpha path on layer 0: screen size, UV size and start
        /// offset are all given by the caller and stored unchanged.
        /// </summary>
        public void DrawImageAlphaNoPremul(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition;
            imageToRender.mySize = aSize;
            imageToRender.myUVSize = aUVSize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = 0.0f;
            imageToRender.myStart = aStart;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAlphaNoPremul[0].Add(imageToRender);
        }

        /// <summary>
        /// Scales position and screen size only; aUVSize and aStart stay in unscaled units.
        /// </summary>
        public void DrawImageAlphaNoPremulScale(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            imageToRender.myUVSize = aUVSize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = 0.0f;
            imageToRender.myStart = aStart;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAlphaNoPremul[0].Add(imageToRender);
        }

        /// <summary>
        /// Layered form of the full non-premultiplied overload; aLayer must be a valid index into
        /// myImagesToRenderAlphaNoPremul.
        /// </summary>
        public void DrawImageAlphaNoPremul(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor      = aColor;
            imageToRender.myPosition   = aPosition;
            imageToRender.mySize       = aSize;
            imageToRender.myUVSize     = aUVSize;
            imageToRender.myTexture    = aTexture;
            imageToRender.myRotation   = 0.0f;
            imageToRender.myStart      = aStart;
            imageToRender.myHasOrigin  = false;
            myActivePackage.myImagesToRenderAlphaNoPremul[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Layered and scaled; like the other Scale forms, UV size and start offset are not
        /// multiplied by the factor.
        /// </summary>
        public void DrawImageAlphaNoPremulScale(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            imageToRender.myUVSize = aUVSize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = 0.0f;
            imageToRender.myStart = aStart;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAlphaNoPremul[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Uses the texture's pixel size for both screen size and UV size with a zero start, on
        /// layer 0.
        /// </summary>
        public void DrawImageAlphaNoPremul(Vector2 aPosition, Texture2D aTexture, Color aColor)
        {
            DrawImageAlphaNoPremul(aPosition, new Vector2(aTexture.Width, aTexture.Height), new Vector2(aTexture.Width, aTexture.Height), Vector2.Zero, aTexture, aColor);
        }

        public void DrawImageAlphaNoPremul(Vector2 aPosition, Texture2D aTexture, Color aColor, int aLayer)
        {
            DrawImageAlphaNoPremul(aPosition, new Vector2(aTexture.Width, aTexture.Height), new Vector2(aTexture.Width, aTexture.Height), Vector2.Zero, aTexture, aColor, aLayer);
        }

        /// <summary>
        /// Passes aSize as both screen size and UV size.
        /// </summary>
        public void DrawImageAlphaNoPremul(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, int aLayer)
        {
            DrawImageAlphaNoPremul(aPosition, aSize, aSize, Vector2.Zero, aTexture, aColor, aLayer);
        }

        /// <summary>
        /// Passes aSize as both sizes to the scaled layered form, so only the screen size gets
        /// multiplied.
        /// </summary>
        public void DrawImageAlphaNoPremulScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, int aLayer)
        {
            DrawImageAlphaNoPremulScale(aPosition, aSize, aSize, Vector2.Zero, aTexture, aColor, aLayer);
        }

        /// <summary>
        /// The int literal 0 makes C# pick the layer overload over the float-rotation one, so this
        /// queues on layer 0 with rotation 0 through the overload at the aLayer form.
        /// </summary>
        public void DrawImageAlpha(Vector2 aPosition, Texture2D aTexture, Color aColor)
        {
            DrawImageAlpha(aPosition, new Vector2(aTexture.Width, aTexture.Height), aTexture, aColor, 0);
        }

        /// <summary>
        /// The literal 0.0f here picks the float-rotation overload, which queues on layer 0 with
        /// the UV size equal to the texture size.
        /// </summary>
        public void DrawImageAlphaScale(Vector2 aPosition, Texture2D aTexture, Color aColor)
        {
            DrawImageAlphaScale(aPosition, new Vector2(aTexture.Width, aTexture.Height), aTexture, aColor, 0.0f);
        }

        /// <summary>
        /// Forwards to the int layer overload with layer 0, which then sets rotation 0 and the
        /// texture size as UV size.
        /// </summary>
        public void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor)
        {
            DrawImageAlpha(aPosition, aSize, aTexture, aColor, 0);
        }

        /// <summary>
        /// Forwards with rotation 0.0f to the rotation overload, so this goes to layer 0 as well.
        /// </summary>
        public void DrawImageAlphaScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor)
        {
            DrawImageAlphaScale(aPosition, aSize, aTexture, aColor, 0.0f);
        }

        /// <summary>
        /// Uses the texture's pixel size as screen size and forwards with rotation 0.
        /// </summary>
        public void DrawImageAlpha(Vector2 aPosition, Texture2D aTexture, Color aColor, int aLayer)
        {
            DrawImageAlpha(aPosition, new Vector2(aTexture.Width, aTexture.Height), aTexture, aColor, 0.0f, aLayer);
        }

        /// <summary>
        /// Uses the texture's pixel size as the unscaled size, which the target then multiplies by
        /// the resolution factor.
        /// </summary>
        public void DrawImageAlphaScale(Vector2 aPosition, Texture2D aTexture, Color aColor, int aLayer)
        {
            DrawImageAlphaScale(aPosition, new Vector2(aTexture.Width, aTexture.Height), aTexture, aColor, 0.0f, aLayer);
        }

        /// <summary>
        /// Adds a zero rotation so the layered rotation overload receives this request.
        /// </summary>
        public void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, int aLayer)
        {
            DrawImageAlpha(aPosition, aSize, aTexture, aColor, 0.0f, aLayer);
        }

        /// <summary>
        /// Layer 0 with a rotation, and the UV size equal to aSize.
        /// </summary>
        public void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation)
        {
            ImageToRender imageToRender;
            imageToRender.myColor      = aColor;
            imageToRender.myPosition   = aPosition;
            imageToRender.mySize       = aSize;
            imageToRender.myUVSize     = aSize;
            imageToRender.myTexture    = aTexture;
            imageToRender.myRotation   = aRotation;
            imageToRender.myStart      = Vector2.Zero;
            imageToRender.myHasOrigin  = false;
            myActivePackage.myImagesToRenderAlpha[0].Add(imageToRender);
        }

        /// <summary>
        /// Layered with a rotation; the UV size comes from the texture, not from aSize, so a
        /// smaller aSize shrinks the drawn image rather than cropping it.
        /// </summary>
        public void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor      = aColor;
            imageToRender.myPosition   = aPosition;
            imageToRender.mySize       = aSize;
            imageToRender.myUVSize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myTexture    = aTexture;
            imageToRender.myRotation   = aRotation;
            imageToRender.myStart      = Vector2.Zero;
            imageToRender.myHasOrigin  = false;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Scaled and layered with rotation; the UV size keeps the unscaled aSize.
        /// </summary>
        public void DrawImageAlphaScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            imageToRender.myUVSize = aSize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Layered alpha draw with an explicit UV size and start offset and no rotation.
        /// </summary>
        public void DrawImageAlpha(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor      = aColor;
            imageToRender.myPosition   = aPosition;
            imageToRender.mySize       = aSize;
            imageToRender.myUVSize     = aUVSize;
            imageToRender.myTexture    = aTexture;
            imageToRender.myRotation   = 0.0f;
            imageToRender.myStart      = aStart;
            imageToRender.myHasOrigin  = false;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Scaled form of the explicit UV overload; aUVSize and aStart stay unscaled.
        /// </summary>
        public void DrawImageAlphaScale(Vector2 aPosition, Vector2 aSize, Vector2 aUVSize, Vector2 aStart, Texture2D aTexture, Color aColor, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            imageToRender.myUVSize = aUVSize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = 0.0f;
            imageToRender.myStart = aStart;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Sets myHasOrigin and uses the texture's pixel size for both sizes, for rotating about an
        /// origin instead of the default corner.
        /// </summary>
        public void DrawImageAlphaOrigin(Vector2 aPosition, Texture2D aTexture, Color aColor, float aRotation, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition;
            imageToRender.mySize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myUVSize = imageToRender.mySize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = true;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Only the position is scaled; the size stays in texture pixels.
        /// </summary>
        public void DrawImageAlphaOriginScale(Vector2 aPosition, Texture2D aTexture, Color aColor, float aRotation, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myUVSize = imageToRender.mySize;
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = true;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Origin form with a caller-given screen size and the whole texture as UV size.
        /// </summary>
        public void DrawImageAlphaOrigin(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition;
            imageToRender.mySize = aSize;
            imageToRender.myUVSize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = true;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Scales the position but stores aSize unchanged, unlike DrawImageAlphaScale, which scales
        /// both.
        /// </summary>
        public void DrawImageAlphaOriginScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation, int aLayer)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize;
            imageToRender.myUVSize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = true;
            myActivePackage.myImagesToRenderAlpha[aLayer].Add(imageToRender);
        }

        /// <summary>
        /// Layer 0 form that scales position and size and uses the texture's pixel size as the UV
        /// size.
        /// </summary>
        public void DrawImageAlphaScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            imageToRender.myUVSize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAlpha[0].Add(imageToRender);
        }


        /// <summary>
        /// Additive-blend scaled form on layer 0, with the whole texture as UV size.
        /// </summary>
        public void DrawImageAddScale(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition * myGUIResolutionScale;
            imageToRender.mySize = aSize * myGUIResolutionScale;
            imageToRender.myUVSize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAdd[0].Add(imageToRender);
        }

        /// <summary>
        /// Unscaled additive form on layer 0.
        /// </summary>
        public void DrawImageAdd(Vector2 aPosition, Vector2 aSize, Texture2D aTexture, Color aColor, float aRotation)
        {
            ImageToRender imageToRender;
            imageToRender.myColor = aColor;
            imageToRender.myPosition = aPosition;
            imageToRender.mySize = aSize;
            imageToRender.myUVSize = new Vector2(aTexture.Width, aTexture.Height);
            imageToRender.myTexture = aTexture;
            imageToRender.myRotation = aRotation;
            imageToRender.myStart = Vector2.Zero;
            imageToRender.myHasOrigin = false;
            myActivePackage.myImagesToRenderAdd[0].Add(imageToRender);
        }



        public void RenderDebugLine(Vector3 aPosition, Vector3 aDirection, Vector4 aRenderColor)
        {
        }

        public void RenderDebugLine2(Vector3 aPosition, Vector3 aPosition2, Vector4 aRenderColor)
        {
        }

        public void RenderDebugData(float aFPS)
        {

        }
        public void RenderDebug(Model_Mesh aMesh, Matrix aMatrix, Vector4 aRenderColor)
        {

        }
        public void RenderDebug(MeshData aMeshData, Matrix aOrientation, Vector4 aRenderColor)
        {
            RenderDebug(aMeshData, aOrientation, aRenderColor, Color.Transparent.ToVector4());
        }
        public void RenderDebug(MeshData aMeshData, Matrix aOrientation, Vector4 aRenderColor, Vector4 aNormalColor)
        {
        }

        public void RenderDebug(BoundingBox aBox, Matrix aOrientation, Vector4 aRenderColor)
        {
        }

        public void RenderDebugFull(BoundingBox aBox, Matrix aOrientation, Vector4 aRenderColor)
        {
        }

        public void RenderDebugFull(Box aBox, Matrix aOrientation, Vector4 aRenderColor)
        {
        }
    }
}
