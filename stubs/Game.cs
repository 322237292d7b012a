// Stand-in for the game, which can't be had here: the classes of its own that the plug-in names (in the
// global namespace, as in the game's assembly), and the stock eyeless dog as the game spawns it.
using UnityEngine;

public class MouthDogAI : MonoBehaviour {
    // The rig's bones in order, as the shipped body and detail files list them.
    public static readonly string[] BoneNames = { "Root", "Spine1", "Spine2", "Spine3", "Chest", "Neck", "Head", "Jaw",
        "Tail1", "Tail2", "ShoulderL", "ArmL", "HandL", "ShoulderR", "ArmR", "HandR", "ThighL", "ShinL", "FootL",
        "ThighR", "ShinR", "FootR" };

    // The AI's own start-up is out of scope; the engine calls this by reflection, so a postfix on it runs.
    public void Start() {}

    // Bone i stands at 0.1 i along z under the root, which is what the files' bind poses undo. Start runs
    // with the next frame.
    public static MouthDogAI Spawn() {
        GameObject root = new GameObject("MouthDog(Clone)");
        Transform[] bones = new Transform[BoneNames.Length];
        for(int i = 0; i < bones.Length; i++) {
            bones[i] = Part(root, BoneNames[i]).transform;
            bones[i].localPosition = new Vector3(0, 0, 0.1f * i);
        }
        LOD[] levels = { new LOD { renderers = new Renderer[] { Body(root, bones, "ToothDogBody") } },
            new LOD { renderers = new Renderer[] { Body(root, bones, "ToothDogBodyLOD1") } } };
        root.AddComponent<LODGroup>().SetLODs(levels);
        Part(root, "TeethTop").AddComponent<MeshRenderer>().sharedMaterial = new Material("DogTeeth");
        Part(root, "TeethBottom").AddComponent<MeshRenderer>().sharedMaterial = new Material("DogTeeth");
        return root.AddComponent<MouthDogAI>();
    }

    private static GameObject Part(GameObject root, string name) {
        GameObject part = new GameObject(name);
        part.transform.SetParent(root.transform, false);
        return part;
    }

    private static SkinnedMeshRenderer Body(GameObject root, Transform[] bones, string mesh) {
        SkinnedMeshRenderer body = Part(root, mesh + "Renderer").AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = mesh };
        body.sharedMaterial = new Material("DogBody");
        body.sharedMaterial.SetTexture("_BaseColorMap", new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "DogBody" });
        body.bones = bones;
        body.rootBone = bones[0];
        return body;
    }
}

public class StartOfRound : MonoBehaviour {
    public static StartOfRound Instance;
    public int connectedPlayersAmount;
    private void Awake() { Instance = this; }
}
