using System;

namespace PVHelpers
{
    public static class SoundPlayer
    {
        /// <summary>
        /// Starts playing a wave file and returns without waiting for it to end.
        /// </summary>
        public static void PlaySound(string sFileName)
        {
            using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(sFileName))
                player.Play();
        }
    }
}
