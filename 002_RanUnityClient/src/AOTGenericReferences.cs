/*
 * Exposes a static read-only list of nine assembly file names and an empty RefMethods method on a
 * MonoBehaviour, with no other behaviour.
 */
using System.Collections.Generic;
using UnityEngine;

public class AOTGenericReferences : MonoBehaviour
{
	public static readonly IReadOnlyList<string> PatchedAOTAssemblyList = new List<string>
	{
		"System.Core.dll", "System.dll", "Unity.InputSystem.dll", "Unity.RenderPipelines.Core.Runtime.dll", "UnityEngine.AndroidJNIModule.dll", "UnityEngine.AssetBundleModule.dll", "UnityEngine.CoreModule.dll", "UnityEngine.JSONSerializeModule.dll", "mscorlib.dll"
	};

	public void RefMethods()
	{
	}
}
