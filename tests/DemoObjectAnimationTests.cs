/*
 * Drives DemoObjectAnimation by hand through SendMessage. Start applies the chosen colour to the
 * renderer's material, and each Update moves the object around its start position.
 */
using System;
using System.Threading;
using EvnoTro.TORNETEC;
using UnityEngine;
using Xunit;

public class DemoObjectAnimationTests
{
    [Fact]
    public void SwaysAroundItsStartWithinSpeedOnTheAxesTurnedOn()
    {
        var gameObject = new GameObject();
        gameObject.AddComponent<Renderer>();
        var animation = gameObject.AddComponent<DemoObjectAnimation>();
        animation.color = new Color(0, 1, 0);
        animation.speed = new Vector3(0.5f, 2f, 1f);
        animation.my = false;
        gameObject.transform.position = new Vector3(5, 5, 5);

        gameObject.SendMessage("Start");
        Assert.Equal(new Color(0, 1, 0), gameObject.GetComponent<Renderer>().material.color);

        float movedX = 0;
        for (int frame = 0; frame < 3; frame++)
        {
            // The pause lets time pass between Updates so x can move. x stays within 0.5 of 5 and
            // z within 1, matching speed, while y stays at 5 with my off.
            Thread.Sleep(30);
            gameObject.SendMessage("Update");
            Vector3 position = gameObject.transform.position;
            Assert.InRange(position.x, 4.5f, 5.5f);
            Assert.Equal(5f, position.y);
            Assert.InRange(position.z, 4f, 6f);
            movedX = Math.Max(movedX, Math.Abs(position.x - 5));
        }
        Assert.True(movedX > 0);
    }
}
