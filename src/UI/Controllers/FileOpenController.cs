/*
 * Opens the native file picker, limited to the extensions the server supports, and passes the
 * chosen files to the files data controller. It remembers the folder of the first chosen file in
 * PlayerPrefs, so the next dialog can start there.
 */
using System;
using System.IO;
using System.Linq;
using Kirurobo;
using Elrelio.Client.Data;
using Elrelio.Client.Services.Controllers;
using UnityEngine;

namespace Elrelio.Client.UI.Controllers
{
    public class FileOpenController : MonoBehaviour
    {
        private const string LAST_FOLDER_KEY = "FileOpenController.LastFolder";
        
        [SerializeField] private FilesDataController dataController;
        
        public void OpenFileDialog()
        {
            // The filter is built from the supported types, so the dialog does not open until they
            // are known.
            if (ServerResourceDataController<string[]>.Resource.Value == null)
                return;
            
            string lastFolder = PlayerPrefs.GetString(LAST_FOLDER_KEY);
            // Falls back to the user's Pictures folder when no folder is stored or the stored one
            // no longer exists.
            if (string.IsNullOrEmpty(lastFolder) || !Directory.Exists(lastFolder))
                lastFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            var allowedFileTypes = ServerResourceDataController<string[]>.Resource.Value;
            // Types {"png","jpg"} give the filter label "Media Files (*.png, *.jpg)", and the same
            // extensions are passed as the filter's list.
            FilePanel.OpenFilePanel(new FilePanel.Settings()
            {
                title = "Select a file to upload",
                initialDirectory = lastFolder,
                flags = FilePanel.Flag.FileMustExist | FilePanel.Flag.AllowMultipleSelection,
                filters = new []
                {
                    new FilePanel.Filter(
                        $"Media Files ({string.Join(", ", allowedFileTypes.Select(f => $"*.{f}"))})",
                        allowedFileTypes.ToArray())
                }
            }, OpenCallback);
        }
        
        private void OpenCallback(string[] files)
        {
            // A cancelled or empty selection leaves the stored folder unchanged.
            if (files == null || files.Length == 0)
                return;
            
            // Only the directory of the first selected file is stored, even when several are
            // chosen.
            PlayerPrefs.SetString(LAST_FOLDER_KEY, Path.GetDirectoryName(files[0]));
            
            dataController.BeginFileProcessing(files);
        }
    }
}
