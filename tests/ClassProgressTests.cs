/*
 * Checks the text save format for class progress. A save must parse back to the same player,
 * current class, tutorial flag and per-class skill levels and experience, and it must re-serialize
 * to identical text. Malformed saves must raise FormatException, while repeated class or skill ids
 * raise ArgumentException. Parse takes the expected player id, so a save belonging to another
 * player is refused.
 */
using System;
using System.Collections.Generic;
using RenveNor.Core;
using Xunit;

public sealed class ClassProgressTests
{
    [Fact]
    public void RoundTripKeepsEverythingAndTextIsStable()
    {
        var progress = new ClassProgress { PlayerId = 42, CurrentClass = 3, TutorialSeen = true };
        // 12.5 and 3.25 are exactly representable as floats, so the exact equality checks after
        // the text round trip are meaningful. Class 7 and skill 9 are inserted before lower ids,
        // which is what the final text comparison relies on.
        progress.Classes[7] = new Dictionary<int, SkillProgress> { [9] = new(12.5f, 3.25f), [1] = new(0, 0) };
        // A level of exactly 100 must survive, while the invalid cases show that 100.5 is refused.
        progress.Classes[1] = new Dictionary<int, SkillProgress> { [5] = new(100, 0) };
        var text = progress.Serialize();

        // The id passed here must match the player attribute in the text; a save for player 43
        // throws.
        var back = ClassProgress.Parse(text, 42);
        Assert.Equal((42L, 3, true), (back.PlayerId, back.CurrentClass, back.TutorialSeen));
        Assert.Equal(2, back.Classes.Count);
        Assert.Equal(12.5f, back.Classes[7][9].Level);
        Assert.Equal(3.25f, back.Classes[7][9].Experience);
        Assert.Equal(100, back.Classes[1][5].Level);
        // Equal progress written in another insertion order gives the same text.
        Assert.Equal(text, back.Serialize());
    }

    /// <summary>
    /// Each case breaks exactly one rule: wrong root name, version 2, missing version, another
    /// player, current class 9 or -1, a class element with id 9, level above 100 or below 0, and
    /// experience that is NaN, infinite or negative.
    /// </summary>
    [Theory]
    [InlineData("<Other version='1' player='42' class='0' />")]
    [InlineData("<RenveNor version='2' player='42' class='0' />")]
    [InlineData("<RenveNor player='42' class='0' />")]
    [InlineData("<RenveNor version='1' player='43' class='0' />")]
    [InlineData("<RenveNor version='1' player='42' class='9' />")]
    [InlineData("<RenveNor version='1' player='42' class='-1' />")]
    [InlineData("<RenveNor version='1' player='42' class='1'><Class id='9' /></RenveNor>")]
    [InlineData("<RenveNor version='1' player='42' class='1'><Class id='1'><Skill id='1' level='100.5' xp='0' /></Class></RenveNor>")]
    [InlineData("<RenveNor version='1' player='42' class='1'><Class id='1'><Skill id='1' level='-1' xp='0' /></Class></RenveNor>")]
    [InlineData("<RenveNor version='1' player='42' class='1'><Class id='1'><Skill id='1' level='1' xp='NaN' /></Class></RenveNor>")]
    [InlineData("<RenveNor version='1' player='42' class='1'><Class id='1'><Skill id='1' level='1' xp='Infinity' /></Class></RenveNor>")]
    [InlineData("<RenveNor version='1' player='42' class='1'><Class id='1'><Skill id='1' level='1' xp='-0.5' /></Class></RenveNor>")]
    public void RejectsInvalidSaves(string text) => Assert.Throws<FormatException>(() => ClassProgress.Parse(text, 42));

    /// <summary>
    /// Duplicates surface as ArgumentException rather than FormatException, so a caller catching
    /// only FormatException will not catch these.
    /// </summary>
    [Fact]
    public void RepeatedClassOrSkillIdThrows()
    {
        Assert.Throws<ArgumentException>(() => ClassProgress.Parse("<RenveNor version='1' player='42' class='1'><Class id='1' /><Class id='1' /></RenveNor>", 42));
        Assert.Throws<ArgumentException>(() => ClassProgress.Parse("<RenveNor version='1' player='42' class='1'><Class id='1'><Skill id='1' level='1' xp='0' /><Skill id='1' level='2' xp='0' /></Class></RenveNor>", 42));
    }
}
