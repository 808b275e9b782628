/*
 * Shows a timed on-screen hint: an optional image centred on a point, with a line of text centred
 * beneath it, fading in and out over a fixed lifetime. The constructor loads the font and image
 * and lays out positions from a display hint. Update advances time, draws with the current alpha
 * and reports when the lifetime has passed. Clear skips ahead to the fade-out.
 */
using Common;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace EuphoriaGame.TimedEffects
{
    class ImageWithTextBelow : TimedEffect
    {
        float myElapsedTime;
        float myLifeLength;
        float myFadeLength;

        float myFadeInEnd;
        float myFadeOutStart;

        Texture2D myImage;
        string myText;
        SpriteFont myFont;

        Vector2 myPosition;
        Vector2 myImagePosition;
        Vector2 myTextPosition;

        public ImageWithTextBelow(DisplayHint aHint)
        {
            myFadeLength = aHint.myFadeTime;

            myFont = Nemesis3D.Core.Instance.myContent.Load<SpriteFont>("GFX//Fonts//OptionsFont");

            if (aHint.myImageName == "")
                myImage = null;
            else
                myImage = Nemesis3D.Core.Instance.myContent.Load<Texture2D>(aHint.myImageName);

            myText = aHint.myMessage;

            myLifeLength = aHint.myLifeLength;

            myFadeInEnd = myFadeLength;


            // The hint position is given in a 1120x630 space and is scaled to 1920x1080; for
            // example, (560,315) maps to (960,540).
            myPosition = aHint.myPosition / new Vector2(1120, 630) * new Vector2(1920, 1080);

            myFadeOutStart = myLifeLength - myFadeLength;


            // Without an image, the text is centred on the point itself. With an image, the image
            // is centred on the point and the text is centred 30 px below the image's lower edge.
            if (myImage == null)
            {
                myImagePosition = myPosition;
                myTextPosition = myPosition - myFont.MeasureString(myText) / 2;
            }
            else
            {
                myImagePosition = myPosition - new Vector2(myImage.Width / 2, myImage.Height / 2);
                myTextPosition = myPosition + new Vector2(0, myImage.Height / 2 + 30) - myFont.MeasureString(myText) / 2;
            }
        }

        public bool Update(float aElapsedTime)
        {
            float perc = 1;

            myElapsedTime += aElapsedTime;

            // Alpha ramps from 0 to 1 during the fade-in and from 1 to 0 after the fade-out start.
            // If the lifetime is shorter than two fades, the windows overlap and the later
            // fade-out check wins. With a life of 3 and a fade of 1, alpha is 0.5 at 2.5 s.
            if (myElapsedTime < myFadeInEnd)
            {
                perc = MathHelper.Lerp(0, 1, myElapsedTime / myFadeLength);
            }

            if (myElapsedTime > myFadeOutStart)
            {
                perc = MathHelper.Lerp(1, 0, (myElapsedTime - myFadeOutStart) / myFadeLength);
            }

            Color alphaValue = Color.Lerp(new Color(255, 255, 255, 0), Color.White, perc);

            if (myImage != null)
                Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawImageAlphaScale(myImagePosition, new Vector2(myImage.Width, myImage.Height), myImage, alphaValue);

            Nemesis3D.Core.Instance.myLogicRenderer.myDebugRenderer.DrawTextScale(myTextPosition, myText, myFont, alphaValue);

            // Returns true only after the frame in which the elapsed time passes the lifetime has
            // already been drawn.
            if (myElapsedTime > myLifeLength)
                return true;

            return false;
        }

        public bool IsParalell()
        {
            return true;
        }

        public bool ShouldClear()
        {
            return true;
        }

        public void Clear()
        {
            // Jumping to the fade-out start makes a cleared hint fade over the fade length instead
            // of vanishing. A hint that is already fading out is left alone.
            if (myElapsedTime < myFadeOutStart)
            {
                myElapsedTime = myFadeOutStart;
            }
        }
    }
}
