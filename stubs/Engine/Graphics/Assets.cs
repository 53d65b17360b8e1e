// Stand-in for the Unity engine: AudioClip, AudioSource, TextAsset and Mesh.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
    }

    public sealed class AudioSource : Behaviour
    {
        // Sound is the console's stand-in: the clip's name is printed.
        public void PlayOneShot(AudioClip clip)
        {
            Console.WriteLine("[sound] " + (clip != null ? clip.name : "(no clip)"));
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public sealed class Mesh : Object
    {
    }
}
