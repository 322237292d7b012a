using UnityEngine;

/// <summary>
/// Keeps the reshaped body's lighting normals on its deformed surface. Skinning moves a normal by the
/// vertex's blended bone matrix, which tilts it off the surface under non-uniform bone scale, so each
/// frame the normal that the matrix carries onto the baked surface's own normal is written instead.
/// Positions, triangles, weights, bones and animation are left alone.
/// </summary>
public sealed class StitchNormals : MonoBehaviour {
    private SkinnedMeshRenderer body;
    private Mesh own, baked;
    private Matrix4x4[] poses, skin;
    private BoneWeight[] weights;
    private Vector3[] normals;

    public void Initialize(SkinnedMeshRenderer renderer) {
        body = renderer;
        // Every dog and both LODs share the loaded mesh, so only this renderer's copy is written.
        Mesh shared = renderer.sharedMesh;
        own = new Mesh { name = shared.name, vertices = shared.vertices, normals = shared.normals, uv = shared.uv,
            bindposes = shared.bindposes, boneWeights = shared.boneWeights, triangles = shared.triangles, bounds = shared.bounds };
        baked = new Mesh { name = shared.name + "_Baked" };
        poses = own.bindposes; weights = own.boneWeights;
        // Sized once here, as the mesh never changes, so each frame allocates no arrays of its own.
        skin = new Matrix4x4[poses.Length]; normals = new Vector3[weights.Length];
        renderer.sharedMesh = own;
    }

    // After animation and before drawing, so the pose is the one drawn this frame.
    private void LateUpdate() {
        if(body == null) return;
        body.BakeMesh(baked);
        baked.RecalculateNormals();
        Vector3[] surface = baked.normals;
        Transform[] bones = body.bones;
        Matrix4x4 toLocal = body.transform.worldToLocalMatrix;
        for(int i = 0; i < bones.Length; i++) skin[i] = toLocal * bones[i].localToWorldMatrix * poses[i];
        for(int v = 0; v < normals.Length; v++) {
            BoneWeight w = weights[v];
            Matrix4x4 blended = new Matrix4x4();
            for(int r = 0; r < 4; r++) for(int c = 0; c < 4; c++) {
                blended[r, c] = w.weight0 * skin[w.boneIndex0][r, c] + w.weight1 * skin[w.boneIndex1][r, c]
                    + w.weight2 * skin[w.boneIndex2][r, c] + w.weight3 * skin[w.boneIndex3][r, c];
            }
            normals[v] = blended.inverse.MultiplyVector(surface[v]).normalized;
        }
        own.normals = normals;
    }

    // Destroyed with its dog, like every mesh the plug-in makes.
    private void OnDestroy() { Destroy(own); Destroy(baked); }
}
