/*
 * Checks the word and emoji puzzle banks, loaded from a temp folder. Some tests write their own
 * bank file into the folder. Others leave it empty and rely on the banks the services serve
 * without a file. Each test deletes its folder at the end.
 */
using FenroDex.Models;
using FenroDex.Services;

namespace FenroDex.Tests;

public class WordGameBankTests
{
    [Fact]
    public void WordIsPickedFromTheAskedCategoryAndTier()
    {
        var folder = Directory.CreateTempSubdirectory("fenrodex-words-").FullName;
        // The "_about" key is not a category, and "legendary" is not a tier. That is why only cat,
        // platypus, pizza and quinoa make WordCount 4.
        File.WriteAllText(Path.Combine(folder, "wordbank.json"), """
            { "_about": "test bank",
              "Animals": { "easy": ["cat"], "hard": ["platypus"] },
              "Food": { "easy": ["pizza"], "Hard": ["quinoa"], "legendary": ["x"] } }
            """);
        var bank = new WordBankService(folder);

        // The category "food" and the tier key "Hard" both match despite their different case.
        var word = bank.PickWord("hard", new[] { "food" });

        Assert.Equal(4, bank.WordCount);
        // Normalized holds the word in upper case.
        Assert.Equal("QUINOA", word!.Normalized);
        Assert.Equal(("Food", "hard"), (word.Category, word.Difficulty));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void EmojiPuzzleGuessIsCheckedAndItsWordsLockIn()
    {
        var folder = Directory.CreateTempSubdirectory("fenrodex-emoji-").FullName;
        // The short keys hold, in order, the answer, the emojis, the tier, the category, the
        // answer's parts, alternate answers, the per-emoji readings and a tip.
        File.WriteAllText(Path.Combine(folder, "emojibank.json"), """
            [ { "a": "New York", "e": ["🆕", "🗽"], "d": "hard", "c": "Places",
                "p": ["new", "york"], "alt": ["NYC"], "r": ["new", "statue"], "tip": "Big apple" } ]
            """);
        var puzzle = new EmojiBankService(folder).Pick("mixed", null)!;
        var round = new EmojiHuntRound(puzzle, false, true);

        // Case, hyphens and punctuation are ignored, and an alternate answer is accepted too.
        Assert.True(round.IsCorrect("new-york!"));
        Assert.True(round.IsCorrect("nyc"));
        Assert.False(round.IsCorrect("boston"));
        // Only a part that appears in the guess is locked, so "new" stays hidden.
        Assert.Equal(new[] { "york" }, round.TryLockParts("is it york", out _));
        // An unlocked part shows one underscore per letter, a locked part shows its letters, and
        // parts are separated by three spaces.
        Assert.Equal("_ _ _   Y O R K", round.ShapeText());
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ShippedWordBankServesEveryTierOfACategory()
    {
        // The folder stays empty, so every word here comes from the bank the service serves
        // without a file.
        var folder = Directory.CreateTempSubdirectory("fenrodex-words-").FullName;
        var bank = new WordBankService(folder);

        foreach (var tier in WordEntry.Tiers)
        {
            var word = bank.PickWord(tier, new[] { "animals" })!;
            Assert.Equal(("Animals", tier), (word.Category, word.Difficulty));
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ShippedEmojiBankServesEveryTierWithReadingsAndTip()
    {
        var folder = Directory.CreateTempSubdirectory("fenrodex-emoji-").FullName;
        var bank = new EmojiBankService(folder);

        foreach (var tier in EmojiPuzzle.Tiers)
        {
            var puzzle = bank.Pick(tier, new[] { "movies" })!;
            Assert.Equal(("Movies", tier), (puzzle.Category, puzzle.Difficulty));
            // Each emoji must have exactly one reading.
            Assert.Equal(puzzle.Emojis.Count, puzzle.Readings.Count);
            Assert.NotEmpty(puzzle.Tip);
        }
        Directory.Delete(folder, true);
    }
}
