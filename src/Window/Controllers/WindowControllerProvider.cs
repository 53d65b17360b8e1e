using Kirurobo;
using UnityEngine;

namespace Elrelio.Client.Window.Controllers
{
    /// <summary>
    /// Picks the window controller: the editor's simulated window, or the player's window through
    /// the window plug-in. It initializes the window once and updates it every frame.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class WindowControllerProvider : MonoBehaviour
    {
        [SerializeField] private UniWindowController uniWindowController;

        public static IWindowController Controller { get; private set; }

        private void Awake()
        {
            Controller = Application.isEditor ? new EditorWindowController() : new PlayerWindowController(uniWindowController);
            Controller.InitializeWindow();
            Controller.RefreshMonitors();
        }

        private void Update()
        {
            Controller.Update();
        }
    }
}
