/*
 * Checks that the descriptors compiled into the Account and LiveConnection assemblies are
 * byte-identical to base64 strings found in checked-in generated C# sources. Embedded reads those
 * strings back by locating the solution root and pulling the literals out of the string.Concat
 * call in each source.
 */
using System.Text.RegularExpressions;
using Access.Client.Shared;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using IxdeTec.Client.LiveConnection;
using Xunit;

namespace IxdeTec.Client.Tests;

public class ContractDescriptorTests
{
    /// <summary>
    /// The schemas compiled from Protos/ must give the descriptors embedded in the first commit's
    /// generated files; LiveConnection differs only by its added csharp_namespace option.
    /// </summary>
    [Fact]
    public void Compiled_schemas_match_the_first_commit_descriptors()
    {
        Assert.Equal(Embedded("025_AccessClientShared/src/Account.cs"), AccountReflection.Descriptor.SerializedData.ToBase64());

        var liveConnection = FileDescriptorProto.Parser.ParseFrom(LiveConnectionReflection.Descriptor.SerializedData);
        Assert.Equal("IxdeTec.Client.LiveConnection", liveConnection.Options.CsharpNamespace);
        // The namespace option is asserted first and then cleared, so that the comparison covers
        // everything else in the descriptor.
        liveConnection.Options = null;
        Assert.Equal(Embedded("010_IxdeTecClient/src/LiveConnection/LiveConnectionReflection.cs"),
            liveConnection.ToByteString().ToBase64());
    }

    /// <summary>
    /// Walks up from the test binary folder until Program.sln is found; if it is never found, dir
    /// becomes null and the walk throws. Only the first string.Concat(...)); in the source is used,
    /// and all of its quoted literals are joined in order.
    /// </summary>
    private static string Embedded(string path)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Program.sln")))
            dir = dir.Parent;
        var source = File.ReadAllText(Path.Combine(dir.FullName, path));
        var concat = Regex.Match(source, @"string\.Concat\((.*?)\)\);", RegexOptions.Singleline).Groups[1].Value;
        return string.Concat(Regex.Matches(concat, "\"([^\"]*)\"").Select(m => m.Groups[1].Value));
    }
}
