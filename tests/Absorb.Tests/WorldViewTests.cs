/*
 * Tests the client world view: an interpolator that eases cell positions toward each new snapshot,
 * returns copies, drops cells missing from the target and starts fresh after Reset; and a player
 * input builder that reports a split only once per key press.
 */
using SFML.Game.Framework;
using SFML.Game.Framework.Input;
using SFML.Game.Framework.Input.Devices;
using Xunit;

namespace Absorb.Tests;

/// <summary>
/// Shares xUnit's collection with the input tests so they run one at a time against the shared
/// keyboard device.
/// </summary>
[Collection(nameof(FrameworkInputTests))]
public class WorldViewTests
{
    /// <summary>
    /// Cells differ only by Id and X.
    /// </summary>
    private static WorldSnapshot World(params (int Id, float X)[] cells) => new()
    {
        WorldWidth = 1000f,
        WorldHeight = 1000f,
        Cells = cells.Select(c => new CellSnapshot { Id = c.Id, OwnerId = 1, X = c.X, Y = 100f, Mass = 20f }).ToList()
    };

    [Fact]
    public void Interpolator_MovesCellsPartWayThenReachesTarget_AndDropsCellsGoneFromTarget()
    {
        var interpolator = new WorldSnapshotInterpolator();
        var start = World((1, 100f), (2, 300f));
        // With no earlier state, the result is a copy placed at the snapshot's own positions.
        var first = interpolator.Advance(start, 1f / 120f);
        Assert.NotSame(start, first);
        Assert.NotSame(start.Cells[0], first.Cells[0]);
        Assert.Equal(100f, first.Cells[0].X);

        var target = World((1, 200f));
        var step = interpolator.Advance(target, 1f / 120f);
        Assert.Equal(1, Assert.Single(step.Cells).Id);
        Assert.InRange(step.Cells[0].X, 101f, 199f);
        Assert.Equal(200f, target.Cells[0].X);

        for (var i = 0; i < 240; i++)
        {
            step = interpolator.Advance(target, 1f / 120f);
        }

        Assert.Equal(200f, step.Cells[0].X);
        interpolator.Reset();
        Assert.Equal(100f, interpolator.Advance(start, 1f / 120f).Cells[0].X);
    }

    [Fact]
    public void BuildPlayerInput_SplitsOncePerPress()
    {
        var keyboard = InputSystem.GetDevice<Keyboard>()!;
        var game = new AbsorbGame();
        typeof(Game).GetProperty(nameof(Game.IsFocused))!.SetValue(game, true);
        var splitKey = game.GetBinding(AbsorbGame.ControlAction.Split);
        var splits = new List<bool>();
        // Held, held, released, held, with two builds per step, gives true only at results 0 and
        // 6.
        foreach (var held in new[] { true, true, false, true })
        {
            keyboard.Inject(held ? new[] { splitKey } : Array.Empty<Keys>());
            splits.Add(game.BuildPlayerInput(true).Split);
            splits.Add(game.BuildPlayerInput(true).Split);
        }

        // Releases every key so later tests start with nothing held.
        keyboard.Inject();
        Assert.Equal(new[] { true, false, false, false, false, false, true, false }, splits);
    }
}
