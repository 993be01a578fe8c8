/*
 * Places a spring and opens its panel, then checks that the open panel takes over input and cursor
 * and that Escape closes it without reaching the game.
 */
using UnityEngine;
using Xunit;

namespace DradaFen.Tests;

public class MenuTests
{
    internal static Spring PlaceSpring()
    {
        GameObject placed = Host.Place("Hammer", "piece_dradafen_spring", Vector3.zero);
        EngineHost.Run(1f);
        return placed.GetComponent<Spring>();
    }

    /// <summary>
    /// Uses the first spring stone from 4 m on the spring's -z side.
    /// </summary>
    internal static void OpenPanel(Spring spring)
        => Host.Use(spring.transform.Find("spring_stones").GetChild(0).position, spring.transform.position + new Vector3(0, 0, -4));

    [Fact]
    public void OpenPanelHoldsGameplayInputAndEscape()
    {
        Host.Start();
        OpenPanel(PlaceSpring());
        Assert.True(RiverEditor.Open);
        EngineHost.Step();
        Assert.False(Host.Player.TakeInput());
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);
        EngineHost.Press(KeyCode.Escape);
        // The panel consumes Escape, so the game sees no key-down; the next step closes the panel
        // without the game menu, and one more returns input and the locked cursor.
        Assert.False(ZInput.GetKeyDown(KeyCode.Escape));
        EngineHost.Step();
        Assert.False(RiverEditor.Open);
        Assert.False(Menu.IsVisible());
        EngineHost.Step();
        Assert.True(Host.Player.TakeInput());
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }
}
