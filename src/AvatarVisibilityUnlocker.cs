/*
 * Makes a rig's avatar meshes and head visible to a camera each frame, then puts everything back.
 * The constructor records body, head and hair renderers under the avatar, plus head bones from the
 * animator and art rig with their child renderers, keeping each renderer's original enabled,
 * forced-off and shadow settings. Each frame, BeforeHeadUpdate and AfterHeadUpdate bracket the
 * stock head update: a pose it changed is undone, and the changed pose is kept for Restore. Apply
 * then rescales collapsed heads, turns meshes on and adds their layers to the camera's culling
 * mask. Restore writes the saved values and the given mask back, each step wrapped in
 * Native.Restore with the log callback.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.VRMK;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace QuestFreecam;

internal sealed class AvatarVisibilityUnlocker
{
    private readonly RigBinding _binding;
    /// <summary>
    /// Mask that Restore writes back to the camera; it comes from the caller, not from the camera
    /// here.
    /// </summary>
    private readonly int _originalMask;
    private readonly List<MeshState> _meshes = new();
    private readonly List<HeadState> _heads = new();
    /// <summary>
    /// Instance IDs of renderers already saved, so a mesh reached through an avatar array and again
    /// under a head bone gets one entry.
    /// </summary>
    private readonly HashSet<int> _known = new();

    public AvatarVisibilityUnlocker(RigBinding binding, int originalMask)
    {
        _binding = binding;
        _originalMask = originalMask;
        Il2CppSLZ.VRMK.Avatar avatar = binding.Avatar;
        Add(avatar.bodyMeshes);
        Add(avatar.headMeshes);
        Add(avatar.hairMeshes);
        Animator animator = avatar.animator;
        // The head bone is only looked up on humanoid animators.
        if (Native.Alive(animator) && animator.isHuman)
        {
            AddHead(animator.GetBoneTransform(HumanBodyBones.Head));
        }

        // The art rig's head is a second candidate; AddHead drops it if it is the same bone as the
        // animator head.
        Il2CppSLZ.Marrow.ArtRig artRig = binding.Manager.GetComponentInChildren<Il2CppSLZ.Marrow.ArtRig>();
        if (Native.Alive(artRig))
        {
            AddHead(artRig.artHead);
        }
    }

    private void Add(Il2CppReferenceArray<SkinnedMeshRenderer> meshes)
    {
        // A null or collected array records nothing.
        if (meshes is null || meshes.WasCollected)
        {
            return;
        }

        for (int i = 0; i < meshes.Length; i++)
        {
            Add(meshes[i]);
        }
    }

    private void Add(Renderer mesh)
    {
        // Keeps only live renderers under the avatar transform; HashSet.Add returns false for an
        // ID already seen, which skips duplicates.
        if (!Native.Alive(mesh) || !mesh.transform.IsChildOf(_binding.Avatar.transform) ||
            !_known.Add(mesh.GetInstanceID()))
        {
            return;
        }

        // State is captured here, before Apply has changed anything, so Restore returns the true
        // originals.
        _meshes.Add(new MeshState(mesh, mesh.enabled, mesh.forceRenderingOff, mesh.shadowCastingMode));
    }

    private void AddHead(Transform head)
    {
        // Skips bones outside the avatar, the physics rig's head and any bone carrying a
        // Rigidbody.
        if (!Native.Alive(head) || !head.IsChildOf(_binding.Avatar.transform) ||
            Native.Same(head, _binding.Physics.m_head) || Native.Alive(head.GetComponent<Rigidbody>()))
        {
            return;
        }

        foreach (HeadState existing in _heads)
        {
            if (Native.Same(existing.Bone, head))
            {
                return;
            }
        }

        // Scale and poses start empty and are filled by later frame calls.
        _heads.Add(new HeadState(head, null, null, null));
        // Passing true includes renderers on inactive children.
        Il2CppArrayBase<Renderer> renderers = head.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (Native.Alive(renderer) &&
                (renderer.TryCast<MeshRenderer>() is not null || renderer.TryCast<SkinnedMeshRenderer>() is not null))
            {
                Add(renderer);
            }
        }
    }

    public void BeforeHeadUpdate()
    {
        for (int i = 0; i < _heads.Count; i++)
        {
            HeadState head = _heads[i];
            if (Native.Alive(head.Bone))
            {
                // Snapshot of the local pose just before the stock head update runs.
                _heads[i] = head with { BeforeStockUpdate = new BonePose(head.Bone) };
            }
        }
    }

    public void AfterHeadUpdate()
    {
        for (int i = 0; i < _heads.Count; i++)
        {
            HeadState head = _heads[i];
            if (Native.Alive(head.Bone) && head.BeforeStockUpdate is BonePose before)
            {
                BonePose after = new(head.Bone);
                // The pose the stock update produced is kept for Restore; clearing the snapshot
                // makes a second AfterHeadUpdate without a new BeforeHeadUpdate do nothing.
                _heads[i] = head with { BeforeStockUpdate = null, HiddenPose = after };
                // The bone is written only when the update actually moved or rotated it.
                if (before != after)
                {
                    before.Apply(head.Bone);
                }
            }
        }

        Apply();
    }

    public void Apply()
    {
        int playerLayers = 0;
        for (int i = 0; i < _heads.Count; i++)
        {
            HeadState head = _heads[i];
            if (!Native.Alive(head.Bone))
            {
                continue;
            }

            Vector3 scale = head.Bone.localScale;
            // Scale (0.01, 0.01, 0.01) counts as collapsed and is saved then set to one; (0.01, 1,
            // 1) is left alone. A later collapse overwrites the saved scale.
            if (Collapsed(scale))
            {
                _heads[i] = head with { HiddenScale = scale };
                head.Bone.localScale = Vector3.one;
            }
        }

        foreach (MeshState saved in _meshes)
        {
            Renderer mesh = saved.Mesh;
            if (!Native.Alive(mesh))
            {
                continue;
            }

            // Collects layer bits of live meshes; a mesh on layer 3 adds 8.
            playerLayers |= 1 << mesh.gameObject.layer;
            if (!mesh.enabled)
            {
                mesh.enabled = true;
            }

            if (mesh.forceRenderingOff)
            {
                mesh.forceRenderingOff = false;
            }

            if (mesh.shadowCastingMode != ShadowCastingMode.On)
            {
                mesh.shadowCastingMode = ShadowCastingMode.On;
            }
        }

        Camera camera = _binding.Camera;
        // The mask is written only when at least one player layer bit is missing.
        if (Native.Alive(camera) && (camera.cullingMask & playerLayers) != playerLayers)
        {
            camera.cullingMask |= playerLayers;
        }
    }

    public void Restore(System.Action<string> log)
    {
        foreach (MeshState saved in _meshes)
        {
            Native.Restore(() =>
            {
                if (!Native.Alive(saved.Mesh))
                {
                    return;
                }

                saved.Mesh.enabled = saved.Enabled;
                saved.Mesh.forceRenderingOff = saved.Hidden;
                saved.Mesh.shadowCastingMode = saved.Shadows;
            }, log);
        }

        foreach (HeadState saved in _heads)
        {
            Native.Restore(() =>
            {
                if (!Native.Alive(saved.Bone))
                {
                    return;
                }

                // Only heads that Apply ever found collapsed get their scale reset.
                if (saved.HiddenScale is Vector3 scale)
                {
                    saved.Bone.localScale = scale;
                }

                // Only heads whose pose the stock update was seen to produce get that pose back.
                if (saved.HiddenPose is BonePose pose)
                {
                    pose.Apply(saved.Bone);
                }
            }, log);
        }

        Native.Restore(() =>
        {
            if (Native.Alive(_binding.Camera))
            {
                _binding.Camera.cullingMask = _originalMask;
            }
        }, log);
    }

    private static bool Collapsed(Vector3 scale)
    {
        // Collapsed means every axis is within 0.05 of zero, regardless of sign.
        return Mathf.Abs(scale.x) <= 0.05f && Mathf.Abs(scale.y) <= 0.05f && Mathf.Abs(scale.z) <= 0.05f;
    }

    private readonly record struct MeshState(Renderer Mesh, bool Enabled, bool Hidden, ShadowCastingMode Shadows);

    private readonly record struct BonePose(Vector3 Position, Quaternion Rotation)
    {
        public BonePose(Transform bone) : this(bone.localPosition, bone.localRotation)
        {
        }

        public void Apply(Transform bone)
        {
            bone.SetLocalPositionAndRotation(Position, Rotation);
        }
    }

    private readonly record struct HeadState(
        Transform Bone,
        Vector3? HiddenScale,
        BonePose? BeforeStockUpdate,
        BonePose? HiddenPose);
}
