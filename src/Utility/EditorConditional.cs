using UnityEngine;

namespace Elrelio.Client.Utility
{
    /// <summary>
    /// A behavior that disables its attached GameObject either inside or outside of the Unity
    /// Editor, depending on its mode.
    /// </summary>
    [DefaultExecutionOrder(-65536)]
    public class EditorConditional : MonoBehaviour
    {
        private enum BehaviorMode
        {
            OnlyInEditor,
            ExcludeFromEditor
        }
        
        [SerializeField] private BehaviorMode mode = BehaviorMode.OnlyInEditor;

        private void Awake()
        {
            var targetValueToShow = mode == BehaviorMode.OnlyInEditor;
            // The object is disabled when the editor state differs from the mode's target:
            // OnlyInEditor hides it in builds, ExcludeFromEditor hides it in the editor.
            bool needToDisableGameObject = Application.isEditor != targetValueToShow;
            if (needToDisableGameObject)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
