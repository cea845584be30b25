/*
 * Tests the release-side classifier, which maps a manifest path to a delivery kind using a JSON
 * rule file and a list of optional art files. It also checks that malformed paths, unclassified
 * paths meant for shipping and unknown rule-file versions are refused.
 */
using Lordemex.Release;

namespace Tests;

public sealed class DeliveryClassifierTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private DeliveryClassifier Create(int version = 1)
    {
        File.WriteAllText(_dir.File("policy.json"), $$"""
            {"classificationVersion":{{version}},"optionalPrefix":"art/hd/","rules":[
              {"pattern":"^bin/.*\\.dll$","kind":"runtime"},
              {"pattern":"^bin/","kind":"tool"},
              {"pattern":"\\.wdf$","kind":"archive"}]}
            """);
        // The list holds a comment line, a blank line and a padded entry, which must be skipped or
        // trimmed.
        File.WriteAllLines(_dir.File("optional.txt"), ["# reviewed optional art", "", "  sky.wdf  "]);
        return new DeliveryClassifier(_dir.File("policy.json"), _dir.File("optional.txt"));
    }

    /// <summary>
    /// art/hd/SKY.wdf matches the listed sky.wdf without regard to case, while sea.wdf under the
    /// same prefix falls through to the archive rule. bin/core.DLL shows that rule patterns also
    /// match without regard to case.
    /// </summary>
    [Theory]
    [InlineData("bin/core.DLL", "runtime")]
    [InlineData("bin/tool.exe", "tool")]
    [InlineData("art/hd/SKY.wdf", "optional_art")]
    [InlineData("art/hd/sea.wdf", "archive")]
    [InlineData("readme.txt", "unclassified")]
    public void Paths_are_classified_by_the_optional_list_then_the_first_matching_rule(string path, string kind)
        => Assert.Equal(kind, Create().Classify(path));

    [Fact]
    public void Shipping_refuses_unclassified_paths()
    {
        var classifier = Create();
        Assert.Equal("runtime", classifier.ClassifyForShipping("bin/core.dll"));
        Assert.Throws<InvalidDataException>(() => classifier.ClassifyForShipping("readme.txt"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("bin//core.dll")]
    [InlineData("bin/../core.dll")]
    [InlineData("bin\\core.dll")]
    [InlineData("bin/core.dll.")]
    [InlineData("bin/COM1.dll")]
    public void Bad_paths_are_refused(string path)
        => Assert.Throws<InvalidDataException>(() => Create().Classify(path));

    [Fact]
    public void Unknown_classification_version_is_refused()
        => Assert.Throws<InvalidDataException>(() => Create(version: 2));
}
