using UnityEngine;
using UnityEngine.UI;

namespace RanUnityClient.UI;

// Shows this object's Image only while Target is active in the hierarchy; destroys itself once Target is gone.
internal sealed class RanFollowActive : MonoBehaviour {
    public GameObject Target;
    private Image image;

    private void Awake() {
        image = GetComponent<Image>();
    }

    /// <summary>
    /// Runs after every Update, so it catches activation changes made this frame.
    /// </summary>
    private void LateUpdate() {
        // Unity's == also matches a destroyed Target, which removes this object too.
        if (Target == null) {
            Destroy(gameObject);
            return;
        }

        var active = Target.activeInHierarchy;
        if (image != null && image.enabled != active) image.enabled = active;
    }
}
