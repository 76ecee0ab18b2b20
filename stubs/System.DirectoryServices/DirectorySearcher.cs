// Stand-in for System.DirectoryServices.DirectorySearcher and its results (SearchResult,
// SearchResultCollection, ResultPropertyCollection, ResultPropertyValueCollection): a subtree search
// below the search root of the directory file, with an LDAP filter (&, |, !, equality, presence and *
// wildcards, \XX escapes; values compared without case). Property names in results are lower case, as
// ADSI gives them; "adspath" is always there.
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;

namespace System.DirectoryServices;

public class DirectorySearcher : IDisposable
{
    public DirectorySearcher(DirectoryEntry searchRoot) => SearchRoot = searchRoot;

    public DirectoryEntry SearchRoot { get; set; }
    public string Filter { get; set; } = "(objectClass=*)";
    public StringCollection PropertiesToLoad { get; } = new();
    /// <summary>
    /// PageSize is never read here, and every match comes back in one list. In the library, a value
    /// above zero makes the search paged.
    /// </summary>
    public int PageSize { get; set; }

    public SearchResult FindOne()
    {
        using var all = FindAll();
        return all.Cast<SearchResult>().FirstOrDefault();
    }

    public SearchResultCollection FindAll()
    {
        var filter = LdapFilter.Parse(Filter);
        var wanted = PropertiesToLoad.Cast<string>().ToList();
        var results = DirectoryStore.Read(store =>
        {
            SearchRoot.Bind(store);
            return store.Subtree(SearchRoot.Dn)
                .Select(obj => (obj.Dn, View: store.View(obj)))
                .Where(o => filter(o.View))
                .Select(o => new SearchResult(SearchRoot, o.Dn, o.View
                    .Where(a => wanted.Count == 0 || wanted.Contains(a.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(a => a.Key.ToLowerInvariant(), a => a.Value)))
                .ToList();
        });
        return new SearchResultCollection(results);
    }

    public void Dispose()
    {
    }
}

public class SearchResult
{
    private readonly DirectoryEntry _root;
    private readonly string _dn;

    internal SearchResult(DirectoryEntry root, string dn, Dictionary<string, List<object>> properties)
    {
        _root = root;
        _dn = dn;
        properties["adspath"] = [Path];
        Properties = new ResultPropertyCollection(properties);
    }

    public string Path => $"{_root.Path[..(_root.Path.Length - _root.Dn.Length)]}{_dn}";
    public ResultPropertyCollection Properties { get; }

    /// <summary>The found object, bound with the search root's credentials.</summary>
    public DirectoryEntry GetDirectoryEntry() => _root.Open(_dn);
}

public class SearchResultCollection : IEnumerable, IDisposable
{
    private readonly List<SearchResult> _results;

    internal SearchResultCollection(List<SearchResult> results) => _results = results;

    public int Count => _results.Count;
    public SearchResult this[int index] => _results[index];
    public IEnumerator GetEnumerator() => _results.GetEnumerator();

    /// <summary>
    /// This is empty in this stub. The library's Dispose frees the unmanaged handle of the search
    /// results.
    /// </summary>
    public void Dispose()
    {
    }
}

public class ResultPropertyCollection
{
    private readonly Dictionary<string, List<object>> _properties;

    internal ResultPropertyCollection(Dictionary<string, List<object>> properties) =>
        _properties = new Dictionary<string, List<object>>(properties, StringComparer.OrdinalIgnoreCase);

    public ResultPropertyValueCollection this[string name] =>
        new(_properties.TryGetValue(name, out var values) ? values : []);

    public bool Contains(string propertyName) => _properties.ContainsKey(propertyName);
    public ICollection PropertyNames => _properties.Keys;
}

public class ResultPropertyValueCollection : IEnumerable
{
    private readonly List<object> _values;

    internal ResultPropertyValueCollection(List<object> values) => _values = values;

    public object this[int index] => _values[index];
    public int Count => _values.Count;
    public IEnumerator GetEnumerator() => _values.GetEnumerator();
}

/// <summary>RFC 4515 filters, as far as AD searches use them here.</summary>
internal static class LdapFilter
{
    public static Func<Dictionary<string, List<object>>, bool> Parse(string filter)
    {
        var position = 0;
        var parsed = ParseFilter(filter.Trim(), ref position);
        return parsed;
    }

    private static Func<Dictionary<string, List<object>>, bool> ParseFilter(string text, ref int i)
    {
        if (text[i] != '(') throw new ArgumentException($"The search filter is invalid: {text}");
        i++;
        Func<Dictionary<string, List<object>>, bool> result;
        switch (text[i])
        {
            case '&':
            case '|':
            {
                var and = text[i++] == '&';
                var parts = new List<Func<Dictionary<string, List<object>>, bool>>();
                while (text[i] == '(') parts.Add(ParseFilter(text, ref i));
                result = and ? o => parts.All(p => p(o)) : o => parts.Any(p => p(o));
                break;
            }
            case '!':
            {
                i++;
                var inner = ParseFilter(text, ref i);
                result = o => !inner(o);
                break;
            }
            default:
            {
                var end = text.IndexOf(')', i);
                var item = text[i..end];
                i = end;
                var eq = item.IndexOf('=');
                var attribute = item[..eq];
                var value = item[(eq + 1)..];
                if (value == "*")
                {
                    result = o => o.TryGetValue(attribute, out var v) && v.Count > 0;
                }
                else
                {
                    var pattern = new Regex("^" + string.Join(".*", value.Split('*').Select(p => Regex.Escape(DirectoryStore.Unescape(p)))) + "$",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    result = o => o.TryGetValue(attribute, out var v) && v.Any(x => x != null && pattern.IsMatch(x.ToString()!));
                }
                break;
            }
        }
        if (text[i] != ')') throw new ArgumentException($"The search filter is invalid: {text}");
        i++;
        return result;
    }
}
