// Stand-in for the engine's cameras, lights, renderers, rigidbodies, UI and render pipeline
// hooks: the settings the plug-in reads and writes, kept as plain values. Nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float aspect = 16f / 9f;
        public int cullingMask = -1;
        public RenderTexture targetTexture;

        // The enabled camera tagged MainCamera.
        public static Camera main => FindObjectsOfType<Camera>()
            .FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        // Like the engine's, this also copies the other camera's pose and layer.
        public void CopyFrom(Camera other)
        {
            // Only these fields are copied here; the engine's CopyFrom also carries over the
            // camera's other settings, such as clear flags and depth.
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            aspect = other.aspect;
            cullingMask = other.cullingMask;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
    }

    public class Renderer : Component
    {
        public bool forceRenderingOff;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = Array.Empty<Transform>();

        // Read as a copy, as the engine hands it out.
        public Transform[] bones
        {
            get => (Transform[])boneList.Clone();
            set => boneList = (Transform[])value.Clone();
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// Only stored: nothing here integrates velocity or moves the body.
        /// </summary>
        public Vector3 velocity;
        public bool isKinematic;

        /// <summary>
        /// Reads and writes the transform at once, whereas the engine's Rigidbody.position moves
        /// the physics body and the transform follows after the next physics step.
        /// </summary>
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public class Texture : Object
    {
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            // Width, height and depth only shape the name and are not kept, unlike the engine's,
            // which stores the size; no texture memory exists here.
            name = $"RenderTexture {width}x{height}";
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // The canvas nearest the root among this one and its parents.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    root = t.GetComponent<Canvas>() ?? root;
                }
                return root;
            }
        }
    }

    public class CanvasRenderer : Component
    {
        private float alpha = 1f;

        public float GetAlpha()
        {
            return alpha;
        }

        public void SetAlpha(float value)
        {
            alpha = value;
        }
    }

    // Only the anchors and offsets that the UI code sets.
    public class RectTransform : Component
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class Image : Graphic
    {
    }

    public class Text : Graphic
    {
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCameraRendering(Camera camera)
        {
            beginCameraRendering?.Invoke(new ScriptableRenderContext(), camera);
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    // The render pipeline's per-camera settings; one of them stands for the rest.
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;

        public void CopyTo(HDAdditionalCameraData data)
        {
            data.customRenderingSettings = customRenderingSettings;
        }
    }
}
