/*
 * Saves a timestamped PNG into a Pictures subfolder. If that folder can't be created, it uses the
 * persistent data folder instead. It then plays a click and shows where the file went, on the game
 * HUD if there is one or else on the main menu, and returns the file path.
 */
using System;
using System.IO;
using UnityEngine;

namespace PelmeTec
{
    public static class Screenshots
    {
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "PelmeTec"); }
        }

        /// <summary>Saves a PNG to Pictures/PelmeTec (falls back to the Unity persistent data folder).</summary>
        public static string Take()
        {
            string folder = Folder;
            bool ok = true;
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Screenshot] " + e.Message);
                folder = Path.Combine(Application.persistentDataPath, "Screenshots");
                // This second attempt is not caught, so a failure here throws out of Take.
                Directory.CreateDirectory(folder);
                ok = false;
            }
            // Milliseconds in the name keep two captures taken in the same second from overwriting
            // each other.
            string path = Path.Combine(folder, string.Format("PelmeTec_{0:yyyy-MM-dd_HH-mm-ss-fff}.png", DateTime.Now));
            // Unity writes the file at the end of the frame, so it may not exist yet when the path
            // is returned.
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log($"[Screenshot] {path}");
            Sfx.Play(SfxId.Click, 0.8f, 0.7f);
            // After a fallback, the message gives the actual folder path.
            string msg = ok ? "SCREENSHOT SAVED TO PICTURES / PELMETEC" : "SCREENSHOT SAVED TO " + folder;
            if (GameHud.Instance) GameHud.Instance.Toast(msg);
            else if (MainMenuUI.Instance) MainMenuUI.Instance.SetStatus(msg);
            return path;
        }
    }
}
