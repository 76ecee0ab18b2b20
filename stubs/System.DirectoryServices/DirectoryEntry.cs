// Stand-in for System.DirectoryServices.DirectoryEntry and its property cache (PropertyCollection,
// PropertyValueCollection), Children (DirectoryEntries), Options (DirectoryEntryConfiguration), the
// AuthenticationTypes and PasswordEncodingMethod flags and DirectoryServicesCOMException, over the
// directory file of DirectoryStore. As with ADSI: the bind (credentials, object present) happens on first
// use; attribute writes wait for CommitChanges; MoveTo, Rename, DeleteTree and Invoke("SetPassword") act
// at once; errors carry AD's extended error codes.
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices;

[Flags]
public enum AuthenticationTypes
{
    None = 0,
    Secure = 1,
    Encryption = 2,
    SecureSocketsLayer = 2,
    ReadonlyServer = 4,
    Anonymous = 16,
    FastBind = 32,
    Signing = 64,
    Sealing = 128,
    Delegation = 256,
    ServerBind = 512,
}

public enum PasswordEncodingMethod
{
    PasswordEncodingSsl = 0,
    PasswordEncodingClear = 1,
}

public class DirectoryServicesCOMException : COMException
{
    public DirectoryServicesCOMException() { }

    public DirectoryServicesCOMException(string message) : base(message) { }

    internal DirectoryServicesCOMException(string message, int hresult, int extendedError) : base(message, hresult)
    {
        ExtendedError = extendedError;
        ExtendedErrorMessage = $"{extendedError:X8}: {message}";
    }

    public int ExtendedError { get; }
    public string ExtendedErrorMessage { get; }
}

public class DirectoryEntryConfiguration
{
    public int PasswordPort { get; set; } = 636;
    public PasswordEncodingMethod PasswordEncoding { get; set; } = PasswordEncodingMethod.PasswordEncodingSsl;
}

public class DirectoryEntry : IDisposable
{
    private readonly string _host;
    private readonly string _username;
    private readonly string _password;
    private PropertyCollection _properties;
    private bool _isNew;
    private bool _bound;

    public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
    {
        // LDAP://host[:port]/DN
        var rest = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path[7..] : path;
        var slash = rest.IndexOf('/');
        _host = slash < 0 ? "" : rest[..slash];
        Dn = slash < 0 ? rest : rest[(slash + 1)..];
        _username = username;
        _password = password;
        AuthenticationType = authenticationType;
    }

    internal DirectoryEntry(DirectoryEntry parent, string dn, string schemaClassName) : this(
        $"LDAP://{parent._host}/{dn}", parent._username, parent._password, parent.AuthenticationType)
    {
        _isNew = true;
        _bound = true;
        _properties = new PropertyCollection(this, new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase)
        {
            ["objectClass"] = ["top", schemaClassName],
            ["cn"] = [DirectoryStore.RdnValue(DirectoryStore.SplitDn(dn).Rdn)],
        });
    }

    internal string Dn { get; private set; }
    public string Path => $"LDAP://{_host}/{Dn}";
    public AuthenticationTypes AuthenticationType { get; }
    public DirectoryEntryConfiguration Options { get; } = new();
    public DirectoryEntries Children => new(this);

    public PropertyCollection Properties
    {
        get
        {
            if (_properties == null) RefreshCache();
            return _properties;
        }
    }

    internal DirectoryEntry Open(string dn) => new($"LDAP://{_host}/{dn}", _username, _password, AuthenticationType);

    /// <summary>Checks the credentials and that the object exists; called before every directory call.</summary>
    internal void Bind(DirectoryStore store)
    {
        if (_bound && _isNew) return;
        // The authentication type plays no part here: only the user name and password are checked,
        // whatever flags such as Secure, Anonymous or FastBind are set.
        store.Authenticate(_username, _password);
        store.Get(Dn);
        _bound = true;
    }

    public void RefreshCache() => RefreshCache(null);

    public void RefreshCache(string[] propertyNames)
    {
        // propertyNames is ignored and the whole object is reloaded, whereas the framework loads
        // only the named properties into the cache.
        var view = DirectoryStore.Read(store =>
        {
            Bind(store);
            return store.View(store.Get(Dn));
        });
        _properties = new PropertyCollection(this, view);
    }

    public void CommitChanges()
    {
        if (_properties == null || (!_isNew && !_properties.HasChanges)) return;

        DirectoryStore.Write(store =>
        {
            DirectoryObject obj;
            if (_isNew)
            {
                store.Authenticate(_username, _password);
                store.Get(DirectoryStore.SplitDn(Dn).Parent);
                if (store.Find(Dn) != null) throw DirectoryStore.AlreadyExists();
                obj = new DirectoryObject { Dn = Dn };
                foreach (var (name, values) in _properties.Values)
                    if (values.Values.Count > 0 && !name.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase))
                        obj.Attributes[name] = values.Values.ToList();
                var sam = obj.Get("sAMAccountName").FirstOrDefault()?.ToString();
                if (sam != null && store.Objects.Any(o => o.Has("sAMAccountName", sam)))
                    throw new DirectoryServicesCOMException("The account already exists.", unchecked((int)0x80070524), 0x524);
                if (_properties.NewPassword() is { } password) store.SetPassword(obj, password, false);
                DirectoryStore.CheckNewUserPassword(obj);
                store.Objects.Add(obj);
            }
            else
            {
                Bind(store);
                obj = store.Get(Dn);
                foreach (var values in _properties.Values.Values)
                    values.Apply(store, obj);
                if (_properties.NewPassword() is { } password) store.SetPassword(obj, password, false);
            }
            return obj;
        });
        _isNew = false;
        _properties = null;
    }

    public void MoveTo(DirectoryEntry newParent)
    {
        DirectoryStore.Write(store =>
        {
            Bind(store);
            newParent.Bind(store);
            var newDn = DirectoryStore.SplitDn(Dn).Rdn + "," + newParent.Dn;
            store.ChangeDn(store.Get(Dn), newDn);
            Dn = newDn;
            return true;
        });
        _properties = null;
    }

    public void Rename(string newName)
    {
        DirectoryStore.Write(store =>
        {
            Bind(store);
            var obj = store.Get(Dn);
            var newDn = newName + "," + DirectoryStore.SplitDn(Dn).Parent;
            store.ChangeDn(obj, newDn);
            obj.Attributes[newName[..newName.IndexOf('=')]] = [DirectoryStore.RdnValue(newName)];
            Dn = newDn;
            return true;
        });
        _properties = null;
    }

    public void DeleteTree()
    {
        DirectoryStore.Write(store =>
        {
            Bind(store);
            store.DeleteTree(store.Get(Dn));
            return true;
        });
        _properties = null;
        _isNew = true;
    }

    /// <summary>Runs an ADSI method; only SetPassword is served. Errors come wrapped, as from IDispatch.</summary>
    public object Invoke(string methodName, params object[] args)
    {
        // Any other method fails with NotSupportedException, whereas the framework passes every
        // method name on to the underlying ADSI object.
        if (!methodName.Equals("SetPassword", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"ADSI method {methodName} is not served by the directory stand-in.");
        try
        {
            DirectoryStore.Write(store =>
            {
                Bind(store);
                store.SetPassword(store.Get(Dn), args[0]?.ToString(), true);
                return true;
            });
        }
        catch (COMException exception)
        {
            throw new TargetInvocationException(exception);
        }
        return null;
    }

    /// <summary>
    /// Nothing is released and the entry stays usable after Dispose, whereas the framework's entry
    /// throws ObjectDisposedException on later use.
    /// </summary>
    public void Dispose()
    {
    }
}

public class DirectoryEntries
{
    private readonly DirectoryEntry _parent;

    internal DirectoryEntries(DirectoryEntry parent) => _parent = parent;

    /// <summary>A new child, written to the directory by its CommitChanges.</summary>
    public DirectoryEntry Add(string name, string schemaClassName) => new(_parent, name + "," + _parent.Dn, schemaClassName);
}

public class PropertyCollection : IEnumerable
{
    private readonly DirectoryEntry _entry;

    internal PropertyCollection(DirectoryEntry entry, Dictionary<string, List<object>> loaded)
    {
        _entry = entry;
        foreach (var (name, values) in loaded)
            Values[name] = new PropertyValueCollection(name, values);
    }

    internal Dictionary<string, PropertyValueCollection> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal bool HasChanges => Values.Values.Any(v => v.Changed);

    public PropertyValueCollection this[string propertyName]
    {
        get
        {
            if (!Values.TryGetValue(propertyName, out var values))
                Values[propertyName] = values = new PropertyValueCollection(propertyName, []);
            return values;
        }
    }

    public bool Contains(string propertyName) => Values.TryGetValue(propertyName, out var v) && v.Values.Count > 0;

    /// <summary>The password written to unicodePwd: the UTF-16LE bytes of the quoted password.</summary>
    internal string NewPassword() =>
        Values.TryGetValue("unicodePwd", out var pwd) && pwd.Changed && pwd.Values.FirstOrDefault() is byte[] bytes
            ? Encoding.Unicode.GetString(bytes).Trim('"')
            : null;

    public IEnumerator GetEnumerator() => Values.Values.GetEnumerator();
}

public class PropertyValueCollection : IEnumerable
{
    private enum Change { Replace, Append, Delete }

    private readonly List<(Change Kind, object Value)> _changes = [];

    internal PropertyValueCollection(string name, List<object> values)
    {
        PropertyName = name;
        Values = values;
    }

    public string PropertyName { get; }
    internal List<object> Values { get; private set; }
    internal bool Changed => _changes.Count > 0;

    public object Value
    {
        get => Values.Count switch { 0 => null, 1 => Values[0], _ => Values.ToArray() };
        set
        {
            Values = value == null ? [] : value is object[] many ? many.ToList() : [value];
            _changes.Clear();
            _changes.Add((Change.Replace, null));
        }
    }

    public int Count => Values.Count;

    public int Add(object value)
    {
        Values.Add(value);
        _changes.Add((Change.Append, value));
        return Values.Count - 1;
    }

    public void Remove(object value)
    {
        Values.RemoveAll(v => string.Equals(v?.ToString(), value?.ToString(), StringComparison.OrdinalIgnoreCase));
        _changes.Add((Change.Delete, value));
    }

    /// <summary>Writes the changes to the stored object; a member already in (0x562) or not in (0x561) the group fails.</summary>
    internal void Apply(DirectoryStore store, DirectoryObject obj)
    {
        if (PropertyName.Equals("unicodePwd", StringComparison.OrdinalIgnoreCase)) return;
        foreach (var (kind, value) in _changes)
        {
            var stored = obj.Get(PropertyName).ToList();
            switch (kind)
            {
                case Change.Replace:
                    stored = Values.ToList();
                    break;
                case Change.Append when obj.Has(PropertyName, value.ToString()):
                    throw new DirectoryServicesCOMException("The specified account name is already a member of the group.", unchecked((int)0x80070562), 0x562);
                case Change.Append:
                    if (PropertyName.Equals("member", StringComparison.OrdinalIgnoreCase)) store.Get(value.ToString());
                    stored.Add(value);
                    break;
                case Change.Delete when !obj.Has(PropertyName, value.ToString()):
                    throw new DirectoryServicesCOMException("The specified account name is not a member of the group.", unchecked((int)0x80070561), 0x561);
                case Change.Delete:
                    stored.RemoveAll(v => string.Equals(v.ToString(), value.ToString(), StringComparison.OrdinalIgnoreCase));
                    break;
            }
            if (stored.Count == 0) obj.Attributes.Remove(PropertyName);
            else obj.Attributes[PropertyName] = stored;
        }
    }

    public IEnumerator GetEnumerator() => Values.GetEnumerator();
}
