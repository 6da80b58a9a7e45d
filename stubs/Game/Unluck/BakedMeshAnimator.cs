// Stand-in for the Unluck baked-mesh animator the game's birds use (UnluckSoftware.BakedMeshAnimator): plays one of
// its animations by swapping the renderer's mesh for the clip's frames at the clip's speed.
using UnityEngine;

namespace UnluckSoftware
{
    public class BakedMeshAnimator : MonoBehaviour
    {
        public MeshRenderer animationMeshRenderer;
        public BakedMeshAnimation[] animations;
        public int currentAnimation;
        float _frame;

        void Update()
        {
            if (animationMeshRenderer == null || animations == null || animations.Length == 0) return;
            BakedMeshAnimation clip = animations[Mathf.Clamp(currentAnimation, 0, animations.Length - 1)];
            if (clip?.meshes == null || clip.meshes.Length == 0) return;
            _frame = Mathf.Repeat(_frame + clip.playSpeed * Time.deltaTime, clip.meshes.Length);
            MeshFilter filter = animationMeshRenderer.GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = clip.meshes[(int)_frame];
        }
    }
}
