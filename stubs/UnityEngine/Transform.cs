// Stand-in for UnityEngine.Transform and RectTransform: the hierarchy, local and world placement, and UI layout.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            bool wasActive = gameObject != null && gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }

            if (!wasActive && gameObject != null)
            {
                gameObject.Activated();
            }
        }

        public void SetAsFirstSibling()
        {
            // A root transform is left where it is in this stub, whereas Unity moves it to the
            // front of the scene's root objects.
            if (_parent != null)
            {
                _parent.Children.Remove(this);
                _parent.Children.Insert(0, this);
            }
        }

        /// <summary>A direct child by name, or a path of names split by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.Children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        /// <summary>True for the transform itself and for anything below the given one.</summary>
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition = Vector2.zero;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Scale(change, pivot);
            }
        }

        /// <summary>The size the anchors take from the parent's rect plus sizeDelta, placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                float width = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }
}
