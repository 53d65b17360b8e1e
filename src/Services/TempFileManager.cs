/*
 * Gives the app an empty scratch folder named Files under Unity's temporary cache path. Awake
 * deletes any existing folder with all its contents and then recreates it, and TempFileDirectory
 * returns the absolute path.
 */
using System.IO;
using UnityEngine;

namespace Elrelio.Client.Services
{
    public class TempFileManager : MonoBehaviour
    {
        public static string TempFileDirectory =>
            Path.Combine(Path.GetFullPath(Application.temporaryCachePath), "Files");

        private void Awake()
        {
            InitializeTempDirectory();
        }

        private void InitializeTempDirectory()
        {
            if (Directory.Exists(TempFileDirectory))
            {
                Directory.Delete(TempFileDirectory, true);
            }

            Directory.CreateDirectory(TempFileDirectory);
        }
    }
}
