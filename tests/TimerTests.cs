using UnityEngine;
using Xunit;

namespace HomeBubble.Tests
{
    /// <summary>J15: food and the Rested effect hold still inside a working bubble.</summary>
    public class TimerTests
    {
        [Theory]
        [InlineData(null, 0f, 100f)]
        // Outside the bubble, or with PauseTimers off, they run down.
        [InlineData(null, 100f, 90f)]
        [InlineData("[Bubble]\nPauseTimers = false\n", 0f, 90f)]
        public void FoodAndRestHoldStillInsideABubble(string config, float x, float left)
        {
            using var host = new Host(config);
            host.Bubble(Vector3.zero);
            Player player = host.Player;
            player.transform.position = new Vector3(x, 0f, 0f);
            var food = new Player.Food { m_name = "Bread", m_time = 100f };
            player.m_foods.Add(food);
            StatusEffect rested = player.m_seman.AddStatusEffect(new SE_Rested { m_name = "Rested", m_ttl = 300f });
            Host.Frames(10f);
            Assert.Equal(left, food.m_time);
            Assert.Equal(100f - left, rested.m_time, 1);
        }
    }
}
