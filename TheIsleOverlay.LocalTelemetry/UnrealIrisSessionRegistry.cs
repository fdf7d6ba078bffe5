/*
 * Keeps per-session lookups built from Iris packets: token numbers mapped to their texts, and
 * subobject handles mapped to the handle that owns them. Apply records both kinds of data and
 * returns owner-and-text labels, each owner first walked up to its top handle by
 * ResolveActorHandle. The lookups persist across calls until Remove or Reset drops entries.
 */
using System.Linq;

namespace TheIsleOverlay.LocalTelemetry;

internal sealed class UnrealIrisSessionRegistry
{
    private readonly Dictionary<uint, string> _tokenTexts = new();
    private readonly Dictionary<ulong, ulong> _actorBySubobject = new();

    public int KnownTokenCount => _tokenTexts.Count;
    public int KnownRelationshipCount => _actorBySubobject.Count;
    public bool HasMetadata => KnownTokenCount > 0 || KnownRelationshipCount > 0;

    /// <summary>
    /// Token exports are handled before object references, so a reference in the same packet can
    /// resolve its path token from an export in that packet.
    /// </summary>
    public IReadOnlyList<(ulong NetHandle, string Text)> Apply(UnrealIrisPacket packet)
    {
        var labels = new List<(ulong NetHandle, string Text)>();

        foreach (var export in packet.TokenExports ?? Array.Empty<UnrealIrisNetTokenExport>())
        {
            if (string.IsNullOrWhiteSpace(export.Text))
            {
                continue;
            }

            _tokenTexts[export.Token] = export.Text;
            if (export.OwnerHandle is { } ownerHandle)
            {
                labels.Add((ResolveActorHandle(ownerHandle), export.Text));
            }
        }

        foreach (var reference in packet.ObjectReferences ?? Array.Empty<UnrealIrisObjectReference>())
        {
            var path = reference.Path;
            if (string.IsNullOrWhiteSpace(path) &&
                reference.PathToken is { } pathToken &&
                _tokenTexts.TryGetValue(pathToken, out var resolvedPath))
            {
                path = resolvedPath;
            }

            var actorHandle = ResolveActorHandle(reference.OwnerHandle);
            if (!string.IsNullOrWhiteSpace(path))
            {
                labels.Add((actorHandle, path));
            }

            // hasOuter is true only when the outer handle resolves to the same top handle as the
            // owner.
            var hasOuter = reference.OuterHandle is { } outerHandle &&
                           ResolveActorHandle(outerHandle) == actorHandle;
            // Null, zero and self references link nothing, though a path label may already have
            // been added.
            if (reference.ReferencedHandle is not { } referencedHandle ||
                referencedHandle == 0 ||
                referencedHandle == actorHandle)
            {
                continue;
            }

            // Example: owner 7 and referenced 9 with a CharacterMovement path store 9 mapped to 7,
            // so ResolveActorHandle(9) later returns 7.
            if (hasOuter || IsMovementComponentPath(path))
            {
                _actorBySubobject[referencedHandle] = actorHandle;
            }
        }

        return labels;
    }

    public ulong ResolveActorHandle(ulong handle)
    {
        var current = handle;
        // The cap of 16 steps stops cycles such as 1 to 2 to 1; reaching it returns the starting
        // handle unchanged.
        for (var depth = 0; depth < 16; depth++)
        {
            if (!_actorBySubobject.TryGetValue(current, out var parent) ||
                parent == 0 ||
                parent == current)
            {
                return current;
            }

            current = parent;
        }

        return handle;
    }

    public void Remove(ulong handle)
    {
        _actorBySubobject.Remove(handle);
        // Only direct children are dropped, and grandchildren keep their link. ToArray copies the
        // keys so entries can be removed inside the loop.
        foreach (var child in _actorBySubobject
                     .Where(pair => pair.Value == handle)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _actorBySubobject.Remove(child);
        }
    }

    public void Reset()
    {
        _tokenTexts.Clear();
        _actorBySubobject.Clear();
    }

    private static bool IsMovementComponentPath(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) &&
               (path.Contains("CharacterMovement", StringComparison.OrdinalIgnoreCase) ||
                path.Contains("MovementComponent", StringComparison.OrdinalIgnoreCase));
    }
}
