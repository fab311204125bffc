using System.Buffers.Binary;
using AionDpsMeter.Core.Models;
using AionDpsMeter.Services.Models;
using AionDpsMeter.Services.Services.Session;
using Obronex.Meter;
using Xunit;

namespace Obronex.Meter.Tests;

public class ThemeTests
{
    /// <summary>
    /// Text with no English entry comes back unchanged.
    /// </summary>
    [Fact]
    public void DisplayedEnglishTextLeadsBackToItsFrenchSource()
    {
        // From CombatData/ui-en.json beside the program, then from the built-in table.
        Assert.Equal("Opacité", LiveLanguage.Source("Opacity"));
        Assert.Equal("Paramètres", LiveLanguage.Source("Settings"));
        Assert.Equal("Déjà en français", LiveLanguage.Source("Déjà en français"));
    }

    /// <summary>
    /// Reads the index-th 16-bit little-endian sample after the 44-byte WAV header.
    /// </summary>
    static short Sample(byte[] wave, int index) => BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(44 + index * 2, 2));

    [Fact]
    public void AlertVolumeScalesTheToneFromUnityAtTwentyFive()
    {
        // Gain is volume / 25: a sample s becomes 2s at 50 and 4s at 100. The header does not
        // change with volume.
        var unity = EventAlertSound.Wave(25);
        var doubled = EventAlertSound.Wave(50);
        var loudest = EventAlertSound.Wave(100);
        Assert.Equal(unity[..44], doubled[..44]);
        var count = (unity.Length - 44) / 2;
        // Without a non-zero sample, the scaling checks would pass on silence.
        Assert.Contains(Enumerable.Range(0, count), i => Sample(unity, i) != 0);
        for (var i = 0; i < count; i++)
        {
            Assert.Equal(Sample(unity, i) * 2, Sample(doubled, i));
            Assert.Equal(Sample(unity, i) * 4, Sample(loudest, i));
        }
        // Volume is clamped: 250 sounds like 100, and a negative volume gives silence.
        Assert.Equal(loudest, EventAlertSound.Wave(250));
        Assert.All(Enumerable.Range(0, count), i => Assert.Equal(0, Sample(EventAlertSound.Wave(-5), i)));
    }

    [Fact]
    public void TargetHealthShowsAPercentOnlyForAKnownMaximumNotBelowTheCurrentValue()
    {
        var target = new HistorySessionSnapshot { TargetHpCurrent = 2500, TargetHpTotal = 10000, TargetHpMaximumKnown = true };
        // 2500 of 10000 is 25 percent.
        Assert.Equal(25, TargetHealthDisplay.From(target).Percent);
        target.TargetHpMaximumKnown = false;
        Assert.Null(TargetHealthDisplay.From(target).Percent);
        target.TargetHpMaximumEstimated = true;
        target.TargetHpCurrent = 12000;
        // An estimated maximum below the current value (12000 over 10000) gives no percent.
        Assert.Null(TargetHealthDisplay.From(target).Percent);
        target.TargetHpCurrent = -1;
        Assert.Equal("PV de la cible · indisponibles", TargetHealthDisplay.From(target).Text);
        Assert.Null(TargetHealthDisplay.From(null).Percent);
    }

    [Fact]
    public void PersonalCombatNeedsAUserHitOnTheCurrentTarget()
    {
        var fight = new HistorySessionSnapshot
        {
            TargetId = 7,
            State = SessionState.Capturing,
            PlayerStats = [new PlayerStats { PlayerId = 1, IsUser = true, TotalDamage = 100 }],
            HitsByPlayer = new Dictionary<long, IEnumerable<CombatHit>> { [1] = [new CombatHit { TargetEntity = new GameEntity { Id = 8 } }] }
        };
        // The user's only hit is on 8, not on the target 7.
        Assert.False(TargetHealthDisplay.IsPersonalCombat(fight));
        fight.TargetId = 8;
        Assert.True(TargetHealthDisplay.IsPersonalCombat(fight));
        // A reset session is not a personal combat, even with the hit.
        fight.State = SessionState.Reset;
        Assert.False(TargetHealthDisplay.IsPersonalCombat(fight));
    }
}
