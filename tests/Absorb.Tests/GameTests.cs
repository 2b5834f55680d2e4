/*
 * Checks that key, controller and mouse bindings changed on one AbsorbGame are written by
 * SaveClientSettings and read back by a new instance. The test runs inside a fresh temporary
 * working directory and restores the old one afterwards. Tests in this collection share the
 * process working directory, so they run without parallelization.
 */
using Absorb;
using SFML.Game.Framework.Input.Devices;
using Xunit;
using static Absorb.AbsorbGame;

namespace Absorb.Tests;

[CollectionDefinition("AbsorbGame working directory", DisableParallelization = true)]
public class AbsorbGameWorkingDirectory { }

[Collection("AbsorbGame working directory")]
public class GameTests
{
    [Fact]
    public void BindingsSetInOptionsSurviveSaveAndNewStart()
    {
        var previous = Environment.CurrentDirectory;
        // Both games are created in an empty temporary directory, so the first starts from default
        // bindings and the second sees only what the first saved.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("absorb-bindings").FullName;
        try
        {
            var game = new AbsorbGame();
            Assert.Equal(ControllerButton.LBumper, game.GetControllerBinding(ControlAction.SpectatePrevious));
            Assert.Null(game.GetControllerBinding(ControlAction.UiNavigateUp));
            game.SetBinding(ControlAction.Split, Keys.E);
            Assert.True(game.SetControllerBinding(ControlAction.UiBack, ControllerButton.Y));
            Assert.True(game.SetMouseBinding(ControlAction.Eject, MouseButton.Middle));
            // The refused assignments return false and change nothing: UiBack keeps no mouse
            // binding and its key label stays "Esc", which the restarted game confirms.
            Assert.False(game.SetMouseBinding(ControlAction.UiBack, MouseButton.Left));
            Assert.False(game.SetControllerBinding(ControlAction.MoveUp, ControllerButton.A));
            game.SaveClientSettings();

            var restarted = new AbsorbGame();
            Assert.Equal(Keys.E, restarted.GetBinding(ControlAction.Split));
            Assert.Equal(ControllerButton.Y, restarted.GetControllerBinding(ControlAction.UiBack));
            Assert.Equal(MouseButton.Middle, restarted.GetMouseBinding(ControlAction.Eject));
            Assert.Null(restarted.GetMouseBinding(ControlAction.UiBack));
            Assert.Equal("Esc", restarted.GetKeyBindingLabel(ControlAction.UiBack));
        }
        finally
        {
            Environment.CurrentDirectory = previous;
        }
    }
}
