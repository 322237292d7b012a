// The hosts' part and no more: the loader creates the plug-in, the game spawns the dog, the engine runs a
// frame; then it prints what a player would see of that dog.
using System;
using System.Linq;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<StitchDog>();
MouthDogAI dog = MouthDogAI.Spawn();
Engine.RunFrame();
Show(dog.gameObject);
try { StitchDog.ReloadForPreview(); }
catch(InvalidOperationException e) { Console.WriteLine("Reload refused: " + e.Message); }
UnityEngine.Object.Destroy(dog.gameObject);
StitchDog.ReloadForPreview();
Console.WriteLine("Reloaded the assets beside the DLL with no dog alive. A second dog:");
MouthDogAI second = MouthDogAI.Spawn();
Engine.RunFrame();
Show(second.gameObject);

static void Show(GameObject dog) {
    foreach(SkinnedMeshRenderer body in dog.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        body.GetPropertyBlock(block);
        Texture2D texture = block.GetTexture("_BaseColorMap") ?? body.sharedMaterial.GetTexture("_BaseColorMap");
        Console.WriteLine($"  {body.name}: mesh {body.sharedMesh.name}, material {body.sharedMaterial.name}, "
            + $"base texture {texture.name} {texture.width}x{texture.height}, enabled {body.enabled}");
    }
    foreach(MeshRenderer teeth in dog.GetComponentsInChildren<MeshRenderer>(true)) Console.WriteLine($"  {teeth.name}: material {teeth.sharedMaterial.name}");
    LOD[] levels = dog.GetComponent<LODGroup>().GetLODs();
    for(int i = 0; i < levels.Length; i++) Console.WriteLine($"  LOD{i}: " + string.Join(", ", levels[i].renderers.Select(r => r.name)));
}
