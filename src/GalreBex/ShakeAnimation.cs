/*
 * Extension methods that shake a VisualElement horizontally with alternating, shrinking offsets,
 * then reset its X translation to 0. The default is 5 shakes of 100 ms each.
 */
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace GalreBex
{
    public static class ShakeAnimation
    {
        public static async Task Shake(this VisualElement element)
        {
            await element.Shake(5, 100);
        }

        public static async Task Shake(this VisualElement element, int numberOfShakes)
        {
            await element.Shake(numberOfShakes, 100);
        }

        public static async Task Shake(this VisualElement element, int numberOfShakes, int timePerShake)
        {
            double shakeWidth = 20;
            // With 5 shakes, decrement is 4 and the targets are 20, -16, 12, -8 and 4: each step
            // drops the magnitude by 4 and flips the sign, ending near the start. With zero shakes
            // the loop is skipped.
            double decrement = shakeWidth / numberOfShakes;

            while (numberOfShakes > 0)
            {
                await element.TranslateTo(0 + shakeWidth, 0, (uint)timePerShake);
                shakeWidth = (shakeWidth - decrement) * -1;
                decrement = decrement * -1;
                numberOfShakes--;
            }

            // Snaps back to the resting position, since the last target is not exactly 0.
            element.TranslationX = 0;
        }
    }
}
