using Absorb.Rendering;
using SFML.Game.Framework;
using SFML.Game.Framework.Graphics;

namespace Absorb;

public sealed partial class AbsorbGame
{
    private readonly Camera2D worldCamera = new();
    private readonly HashSet<int> activeCellMassChannelIds = new();
    private readonly HashSet<int> frameCellMassChannelIds = new();
    private readonly List<int> staleCellMassChannelIds = new();
    private readonly Dictionary<int, float> smoothedCellMassScratch = new();
    private readonly Dictionary<int, float> previousRawCellMassById = new();
    private Vector2 gameplayCamera;
    private float gameplayZoom = 1f;
    private bool gameplayCameraInitialized;
    private int gameplayCameraOwnerId = int.MinValue;
    private bool gameplayCameraHadTrackedCell;
    private bool gameplayCullBoundsValid;
    private float gameplayCullMinX;
    private float gameplayCullMaxX;
    private float gameplayCullMinY;
    private float gameplayCullMaxY;

    public void DrawWorldSnapshot(GraphicsDrawer batch, WorldSnapshot snapshot, int localOwnerId, bool roundEnded)
    {
        throw new NotImplementedException();
    }

    internal PlayerInput BuildPlayerInput(bool ownerHasCell)
    {
        throw new NotImplementedException();
    }

    public void DrawGameplayInputHints(GraphicsDrawer batch, string backLabel, bool showTeamControls)
    {
        throw new NotImplementedException();
    }

    private void DrawFpsOverlay(GraphicsDrawer batch)
    {
        throw new NotImplementedException();
    }
}
