using System.Reflection;
using System.Text.Json;
using ALLELIN.Core;

namespace ALLELIN.Tests;

public class NewsTests
{
    [Fact]
    public void FeedItemsGiveTheCardAndDetailTexts()
    {
        // News.Load decodes pictures through WPF, so the feed is read through its own file shape.
        const string feed = """
            {"Items":[{"id":7,"date":"2025-03-09","tag":"update","version":"0.4",
              "title":{"en":"Patch","de":"Flicken"},
              "body":{"en":"First line\r\nsame paragraph.\r\n\r\n## Notes\r\n- fix"}}]}
            """;
        // NewsFile is private to News, so reflection reaches it and the feed is deserialized into
        // exactly the shape News.Load reads.
        var shape = typeof(News).GetNestedType("NewsFile", BindingFlags.NonPublic)!;
        var file = JsonSerializer.Deserialize(feed, shape, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        var n = Assert.Single((List<NewsItem>)shape.GetProperty("Items")!.GetValue(file)!);

        // "2025-03-09" shows as "03.09", month then day, and the tag "update" becomes the
        // "tagUpdate" text key.
        Assert.Equal((7, "tagUpdate", "0.4", "03.09"), (n.Id, n.TagKey, n.Version, n.ShortDate));
        // A language with no title ("ja") falls back to the English one.
        Assert.Equal(("Flicken", "Patch"), (n.TitleFor("de"), n.TitleFor("ja")));
        // The summary is the first paragraph only: its lines are joined with a space and it stops
        // at the blank line.
        Assert.Equal("First line same paragraph.", n.SummaryFor("de"));
        Assert.EndsWith("- fix", n.BodyFor("de"));
    }

    [Fact]
    public void TextsFallBackToEnglishAndTagsToNotice()
    {
        // "maint" is no known tag, so it falls to tagNotice; a date that does not parse is shown
        // as given, and a blank "fr" title counts as missing.
        var n = new NewsItem { Date = "3/9", Tag = "maint", Title = { ["en"] = "E", ["fr"] = " " }, Body = { ["fr"] = "## Titre\n\ntexte" } };
        Assert.Equal(("tagNotice", "3/9"), (n.TagKey, n.ShortDate));
        Assert.Equal(("E", ""), (n.TitleFor("fr"), n.BodyFor("en")));
        Assert.Equal("", n.SummaryFor("fr"));
        // A body that opens with list items has no summary.
        Assert.Equal("", new NewsItem { Body = { ["en"] = "- a\n- b" } }.SummaryFor("en"));
        // Lines are joined with one space and the ends are trimmed.
        Assert.Equal("one two", new NewsItem { Body = { ["en"] = " one\ntwo " } }.SummaryFor("en"));
        Assert.Equal("tagEvent", new NewsItem { Tag = "event" }.TagKey);
    }
}
