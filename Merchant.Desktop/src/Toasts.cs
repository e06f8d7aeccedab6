/*
 * Shows a desktop toast with a title and body, and plays a system sound if showing it fails.
 */
using System;
using System.Media;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Merchant.Desktop
{
    public static class Toasts
    {
        public static void Show(string title, string body, bool sound)
        {
            try
            {
                var b = new ToastContentBuilder();
                b.AddText(title);
                b.AddText(body);
                // Default toast audio plays unless sound is false.
                if (!sound) b.AddAudio(new ToastAudio { Silent = true });
                b.Show();
            }
            catch (Exception)
            {
                // Any toast failure is swallowed, and only audible requests get the fallback
                // sound.
                if (sound) SystemSounds.Asterisk.Play();
            }
        }
    }
}
