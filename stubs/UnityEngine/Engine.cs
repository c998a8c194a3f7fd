// Stand-in for the Unity engine's terrain, text, resources, application state and script
// attributes, which the host provides and is not rebuilt here.
using System;

namespace UnityEngine
{
    // A flat ground at its transform's height.
    public class Terrain : Behaviour
    {
        // The height above the terrain's own position, as in Unity: 0 on flat ground.
        public float SampleHeight(Vector3 worldPosition)
        {
            return 0;
        }
    }

    public class Font : Object
    {
        public Material material = new Material();
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAlignment
    {
        Center
    }

    public enum TextAnchor
    {
        MiddleCenter
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAlignment alignment;
        public TextAnchor anchor;
    }

    public static class Resources
    {
        // Gives a new object of that type under that name.
        public static Object GetBuiltinResource(Type type, string path)
        {
            Object resource = (Object)Activator.CreateInstance(type);
            resource.name = path;
            return resource;
        }
    }

    // These scripts run in the editor, in edit mode.
    public static class Application
    {
        public static bool isEditor
        {
            get { return true; }
        }

        public static bool isPlaying
        {
            get { return false; }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExecuteInEditMode : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public readonly Type Type;

        public RequireComponent(Type type)
        {
            Type = type;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }
}
