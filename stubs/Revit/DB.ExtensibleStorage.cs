// Stand-in for Revit's API (Autodesk.Revit.DB.ExtensibleStorage), for building and running the
// Schedule Link add-in here. Written from the add-in's calls; not Autodesk's code. Schemas live for
// the session; entities are copied in and out of elements, so a rollback takes them back too.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel { Public, Vendor }

public sealed class Schema
{
    private static readonly Dictionary<Guid, Schema> Registry = new();

    internal Schema(Guid guid, string name, IReadOnlyDictionary<string, (Type Type, bool IsArray)> fields)
    {
        GUID = guid;
        SchemaName = name;
        Fields = fields;
    }

    internal Guid GUID { get; }
    internal string SchemaName { get; }
    internal IReadOnlyDictionary<string, (Type Type, bool IsArray)> Fields { get; }

    public static Schema Lookup(Guid guid)
    {
        lock (Registry) return Registry.TryGetValue(guid, out var schema) ? schema : null;
    }

    internal static void Register(Schema schema)
    {
        lock (Registry)
        {
            if (Registry.ContainsKey(schema.GUID)) throw new Exceptions.ArgumentException($"A schema with GUID {schema.GUID} already exists.");
            Registry[schema.GUID] = schema;
        }
    }
}

public sealed class FieldBuilder
{
    /// <summary>
    /// FieldBuilder here has no members, so the builder that AddSimpleField and AddArrayField
    /// return cannot set anything on a field, unlike Revit's FieldBuilder.
    /// </summary>
    internal FieldBuilder() { }
}

public sealed class SchemaBuilder
{
    /// <summary>
    /// Revit also accepts UV and Entity (sub-schema) fields, but this stub rejects both.
    /// </summary>
    private static readonly Type[] Allowed = { typeof(int), typeof(short), typeof(byte), typeof(bool), typeof(double), typeof(float), typeof(string), typeof(Guid), typeof(ElementId), typeof(XYZ) };

    private readonly Guid _guid;
    private readonly Dictionary<string, (Type, bool)> _fields = new(StringComparer.Ordinal);
    private string _name;

    public SchemaBuilder(Guid guid) => _guid = guid;

    public SchemaBuilder SetSchemaName(string name)
    {
        if (string.IsNullOrEmpty(name) || !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            throw new Exceptions.ArgumentException($"\"{name}\" is not a valid schema name.");
        _name = name;
        return this;
    }

    /// <summary>
    /// All four of these setters ignore their argument and just return the builder, so a schema
    /// built here carries no documentation, vendor id or access levels. Revit records these in the
    /// schema and enforces the access levels on read and write.
    /// </summary>
    public SchemaBuilder SetDocumentation(string documentation) => this;
    public SchemaBuilder SetVendorId(string vendorId) => this;
    public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
    public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;

    public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(fieldName, fieldType, false);
    public FieldBuilder AddArrayField(string fieldName, Type fieldType) => Add(fieldName, fieldType, true);

    public Schema Finish()
    {
        if (_name is null) throw new Exceptions.InvalidOperationException("The schema has no name.");
        var schema = new Schema(_guid, _name, new Dictionary<string, (Type, bool)>(_fields));
        Schema.Register(schema);
        return schema;
    }

    private FieldBuilder Add(string name, Type type, bool isArray)
    {
        if (!Allowed.Contains(type)) throw new Exceptions.ArgumentException($"{type.Name} cannot be stored.");
        if (!_fields.TryAdd(name, (type, isArray))) throw new Exceptions.ArgumentException($"Field {name} already exists.");
        return new FieldBuilder();
    }
}

/// <summary>Values of one schema's fields. A simple field is read as its own type, an array field as an IList of it.</summary>
public sealed class Entity
{
    private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);

    /// <summary>The invalid entity an element gives for a schema it does not carry.</summary>
    internal Entity() { }

    public Entity(Schema schema) => Schema = schema ?? throw new Exceptions.ArgumentException("The schema is null.");

    internal Schema Schema { get; }

    public bool IsValid() => Schema is not null;

    public FieldType Get<FieldType>(string fieldName)
    {
        var (type, isArray) = Field(fieldName);
        var expected = isArray ? typeof(IList<>).MakeGenericType(type) : type;
        if (typeof(FieldType) != expected)
            throw new Exceptions.ArgumentException($"Field {fieldName} holds {expected.Name}, not {typeof(FieldType).Name}.");
        if (_values.TryGetValue(fieldName, out var value))
            return isArray ? (FieldType)CopyList(value, type) : (FieldType)value;
        if (isArray) return (FieldType)CopyList(null, type);
        return type == typeof(ElementId) ? (FieldType)(object)ElementId.InvalidElementId : default;
    }

    public void Set<FieldType>(string fieldName, FieldType value)
    {
        var (type, isArray) = Field(fieldName);
        var fits = isArray
            ? typeof(FieldType) == typeof(IList<>).MakeGenericType(type)
            : typeof(FieldType) == type;
        if (!fits) throw new Exceptions.ArgumentException($"Field {fieldName} does not take {typeof(FieldType).Name}.");
        if (value is null) throw new Exceptions.ArgumentException($"Field {fieldName} cannot be set to null.");
        _values[fieldName] = isArray ? CopyList(value, type) : value;
    }

    internal Entity Copy()
    {
        var copy = new Entity(Schema);
        foreach (var (name, value) in _values)
            copy._values[name] = Schema.Fields[name].IsArray ? CopyList(value, Schema.Fields[name].Type) : value;
        return copy;
    }

    private (Type Type, bool IsArray) Field(string fieldName)
    {
        if (Schema is null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
        return Schema.Fields.TryGetValue(fieldName, out var field) ? field
            : throw new Exceptions.ArgumentException($"Schema {Schema.SchemaName} has no field {fieldName}.");
    }

    private static object CopyList(object source, Type itemType)
    {
        var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
        if (source is System.Collections.IEnumerable items)
            foreach (var item in items) list.Add(item);
        return list;
    }
}

/// <summary>An element that only holds entities.</summary>
public class DataStorage : Element
{
    private DataStorage(Document document) : base(document) { }

    public static DataStorage Create(Document document)
    {
        document.RequireModifiable();
        return document.Add(new DataStorage(document));
    }
}

public sealed class ExtensibleStorageFilter : ElementFilter
{
    private readonly Guid _schemaGuid;
    public ExtensibleStorageFilter(Guid schemaGuid) => _schemaGuid = schemaGuid;
    internal override bool Passes(Element element) => element.HasEntity(_schemaGuid);
}
