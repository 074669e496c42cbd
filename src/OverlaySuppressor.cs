/*
 * Hides blackout, vignette and similar screen-effect meshes that sit on the UI layer under a
 * camera by forcing their rendering off, remembering each one's previous flag so it can be put
 * back. Apply is meant to be called repeatedly with a clock value; it rescans for meshes every
 * 0.12 s or when the camera's direct child count changes. Between scans it only re-forces the
 * already known meshes. Restore returns every recorded mesh to its earlier flag.
 */
using UnityEngine;

namespace QuestFreecam;

internal sealed class OverlaySuppressor
{
    private const int UiLayer = 5;
    private readonly Camera _camera;
    private readonly List<(MeshRenderer Mesh, bool WasHidden)> _hidden = [];
    private readonly HashSet<int> _known = [];
    private double _nextScan;
    /// <summary>
    /// Starts at -1 so the first Apply always scans.
    /// </summary>
    private int _directChildren = -1;

    public OverlaySuppressor(Camera camera) => _camera = camera;

    public void Apply(double now)
    {
        if (!Native.Alive(_camera))
        {
            return;
        }

        var childCount = _camera.transform.childCount;
        if (now >= _nextScan || childCount != _directChildren)
        {
            _directChildren = childCount;
            _nextScan = now + 0.12;
            // Walks backwards so RemoveAt does not skip entries; a mesh that has left the camera
            // or the UI layer gets its old flag back before being dropped.
            for (var index = _hidden.Count - 1; index >= 0; index--)
            {
                var (mesh, wasHidden) = _hidden[index];
                if (!Native.Alive(mesh) || !IsAttached(mesh))
                {
                    if (Native.Alive(mesh))
                    {
                        mesh.forceRenderingOff = wasHidden;
                    }
                    _hidden.RemoveAt(index);
                }
            }

            // Rebuilt from the surviving entries so the scan below can use Add's false result to
            // skip meshes already tracked.
            _known.Clear();
            foreach (var (mesh, _) in _hidden)
            {
                _known.Add(mesh.GetInstanceID());
            }

            var meshes = _camera.GetComponentsInChildren<MeshRenderer>(true);
            for (var index = 0; index < meshes.Length; index++)
            {
                var mesh = meshes[index];
                if (!Native.Alive(mesh) || !IsAttached(mesh) || !IsScreenEffect(mesh) || !_known.Add(mesh.GetInstanceID()))
                {
                    continue;
                }
                // The flag is read before anything here changes it, so Restore returns the mesh to
                // its own earlier state.
                _hidden.Add((mesh, mesh.forceRenderingOff));
            }
        }

        // Runs on every call, so a tracked mesh that got its rendering turned back on between
        // scans is hidden again.
        foreach (var entry in _hidden)
        {
            var mesh = entry.Mesh;
            if (Native.Alive(mesh) && !mesh.forceRenderingOff)
            {
                mesh.forceRenderingOff = true;
            }
        }
    }

    private bool IsAttached(MeshRenderer mesh) => mesh.gameObject.layer == UiLayer &&
        mesh.transform.IsChildOf(_camera.transform);

    private static bool IsScreenEffect(MeshRenderer mesh)
    {
        // Checks names case-insensitively from the mesh up through its parents, stopping at the
        // first transform that holds a Camera. After that, the material name is checked too.
        for (var current = mesh.transform; Native.Alive(current) && current.GetComponent<Camera>() == null; current = current.parent)
        {
            var name = current.name;
            if (Contains(name, "ImpactBlackout")
                || Contains(name, "QuestBlackOut")
                || Contains(name, "blackout")
                || Contains(name, "vignette")
                || Contains(name, "scotoma"))
            {
                return true;
            }
        }

        var material = mesh.sharedMaterial;
        return Native.Alive(material)
            && (Contains(material.name, "ImpactBlackout") || Contains(material.name, "QuestBlackOut"));
    }

    private static bool Contains(string value, string keyword) => value.Contains(keyword, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each mesh is restored in its own guarded step, and both collections are cleared so a later
    /// Apply starts over.
    /// </summary>
    public void Restore(Action<string> log)
    {
        foreach (var (mesh, wasHidden) in _hidden)
        {
            Native.Restore(() =>
            {
                if (Native.Alive(mesh))
                {
                    mesh.forceRenderingOff = wasHidden;
                }
            }, log);
        }
        _hidden.Clear();
        _known.Clear();
    }
}
