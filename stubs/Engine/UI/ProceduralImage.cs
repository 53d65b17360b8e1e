// Stand-in for the Procedural UI Image plug-in: ProceduralImage and its corner modifiers (stored values only).
using UnityEngine;

namespace UnityEngine.UI.ProceduralImage
{
    /// <summary>An Image with rounded corners; the corner shape comes from a modifier component.</summary>
    public class ProceduralImage : Image
    {
    }
}

public class FreeModifier : MonoBehaviour
{
    [SerializeField] private Vector4 radius;

    public Vector4 Radius
    {
        get => radius;
        set => radius = value;
    }
}

public class OnlyOneEdgeModifier : MonoBehaviour
{
    public enum ProceduralImageEdge
    {
        Top = 0,
        Bottom = 1,
        Left = 2,
        Right = 3
    }

    [SerializeField] private float radius;
    [SerializeField] private ProceduralImageEdge side;

    public float Radius
    {
        get => radius;
        set => radius = value;
    }

    public ProceduralImageEdge Side
    {
        get => side;
        set => side = value;
    }
}
