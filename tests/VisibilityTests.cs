/*
 * Checks what the camera shows while mounted and that release puts it back. The full-avatar view
 * reveals every avatar mesh and the avatar layer. Ignore Effects hides UI-layer overlays under the
 * camera each frame and then restores their earlier state.
 */
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace QuestFreecam.Tests;

public class VisibilityTests : ModTest
{
    [Fact]
    public void FullAvatarShowsTheWholeAvatarUntilRelease()
    {
        Start();
        var avatar = Rig.avatar;
        var head = avatar.animator.head;
        Renderer[] meshes = [avatar.bodyMeshes[0], avatar.headMeshes[0], avatar.hairMeshes[0]];
        var mask = Camera.cullingMask;
        Chord();
        // While mounted, every body, head and hair mesh renders with shadows on. The head keeps
        // its normal scale and position, and the camera's culling mask gains the avatar layer.
        Assert.All(meshes, mesh => Assert.True(mesh.enabled && !mesh.forceRenderingOff && mesh.shadowCastingMode == ShadowCastingMode.On));
        Assert.Equal(Vector3.one, head.localScale);
        Near(new Vector3(0f, 1.6f, 0f), head.localPosition);
        Assert.Equal(mask | 1 << Game.AvatarLayer, Camera.cullingMask);

        // Release brings back first-person hiding: the head meshes are forced off, the hair casts
        // shadows only, and the head is shrunk to 0.01 and moved by HiddenHeadOffset. The mask
        // returns to its old value.
        Setting("Toggle Freecam").OnSelectElement();
        Assert.False(meshes[0].forceRenderingOff);
        Assert.True(meshes[1].forceRenderingOff);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, meshes[2].shadowCastingMode);
        Assert.Equal(0.01f, head.localScale.x, 4);
        Near(new Vector3(0f, 1.6f, 0f) + PlayerAvatarArt.HiddenHeadOffset, head.localPosition);
        Assert.Equal(mask, Camera.cullingMask);
    }

    [Fact]
    public void IgnoreEffectsHidesOverlaysUnderTheCameraAndPutsTheirStateBack()
    {
        Start();
        var blackout = Camera.GetComponentsInChildren<MeshRenderer>(true)[0];
        var vignette = Game.Create<MeshRenderer>("Vignette", Camera.transform);
        var reticle = Game.Create<MeshRenderer>("Reticle", Camera.transform);
        vignette.gameObject.layer = reticle.gameObject.layer = Game.UiLayer;
        // The blackout is forced off before mounting. The vignette on the UI layer is hidden,
        // while the reticle on the same layer is not. A vignette re-enabled mid-flight is hidden
        // again on the next frame.
        blackout.forceRenderingOff = true;
        Chord();
        Assert.True(blackout.forceRenderingOff);
        Assert.True(vignette.forceRenderingOff);
        Assert.False(reticle.forceRenderingOff);
        vignette.forceRenderingOff = false;
        Game.Frame();
        Assert.True(vignette.forceRenderingOff);

        // Release restores each overlay to the state it had at mount, so the blackout stays forced
        // off and the vignette shows again.
        Chord();
        Assert.True(blackout.forceRenderingOff);
        Assert.False(vignette.forceRenderingOff);
    }
}
