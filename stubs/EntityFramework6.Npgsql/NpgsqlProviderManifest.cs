// Stands in for the EF6 provider for Npgsql (EntityFramework6.Npgsql is not served): the provider
// manifest, i.e. the PostgreSQL store types the model's CLR/EDM types map to, and the store functions
// EF may be asked for (SqlFunctions.StringConvert, which EF looks up as the store function SqlServer.STR).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;

namespace EntityFramework6.Npgsql
{
    public sealed class NpgsqlProviderManifest : DbXmlEnabledProviderManifest
    {
        public const string Token = "PostgreSQL";
        public const char LikeEscape = '~';

        internal static readonly NpgsqlProviderManifest Instance = new NpgsqlProviderManifest();

        private const string ManifestXml =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<ProviderManifest Namespace=""Npgsql"" xmlns=""http://schemas.microsoft.com/ado/2006/04/edm/providermanifest"">
  <Types>
    <Type Name=""bool"" PrimitiveTypeKind=""Boolean"" />
    <Type Name=""tinyint"" PrimitiveTypeKind=""Byte"" />
    <Type Name=""int2"" PrimitiveTypeKind=""Int16"" />
    <Type Name=""int4"" PrimitiveTypeKind=""Int32"" />
    <Type Name=""int8"" PrimitiveTypeKind=""Int64"" />
    <Type Name=""float4"" PrimitiveTypeKind=""Single"" />
    <Type Name=""float8"" PrimitiveTypeKind=""Double"" />
    <Type Name=""numeric"" PrimitiveTypeKind=""Decimal"">
      <FacetDescriptions>
        <Precision Minimum=""1"" Maximum=""1000"" Constant=""false"" />
        <Scale Minimum=""0"" Maximum=""1000"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""timestamp"" PrimitiveTypeKind=""DateTime"">
      <FacetDescriptions>
        <Precision Minimum=""0"" Maximum=""6"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""date"" PrimitiveTypeKind=""DateTime"">
      <FacetDescriptions>
        <Precision Minimum=""0"" Maximum=""6"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""timestamptz"" PrimitiveTypeKind=""DateTimeOffset"">
      <FacetDescriptions>
        <Precision Minimum=""0"" Maximum=""6"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""interval"" PrimitiveTypeKind=""Time"">
      <FacetDescriptions>
        <Precision Minimum=""0"" Maximum=""6"" Constant=""false"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""uuid"" PrimitiveTypeKind=""Guid"" />
    <Type Name=""text"" PrimitiveTypeKind=""String"">
      <FacetDescriptions>
        <MaxLength Minimum=""1"" Maximum=""1073741823"" Constant=""false"" />
        <Unicode DefaultValue=""true"" Constant=""true"" />
        <FixedLength DefaultValue=""false"" Constant=""true"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""varchar"" PrimitiveTypeKind=""String"">
      <FacetDescriptions>
        <MaxLength Minimum=""1"" Maximum=""10485760"" Constant=""false"" />
        <Unicode DefaultValue=""true"" Constant=""true"" />
        <FixedLength DefaultValue=""false"" Constant=""true"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""bpchar"" PrimitiveTypeKind=""String"">
      <FacetDescriptions>
        <MaxLength Minimum=""1"" Maximum=""10485760"" Constant=""false"" />
        <Unicode DefaultValue=""true"" Constant=""true"" />
        <FixedLength DefaultValue=""true"" Constant=""true"" />
      </FacetDescriptions>
    </Type>
    <Type Name=""bytea"" PrimitiveTypeKind=""Binary"">
      <FacetDescriptions>
        <MaxLength Minimum=""1"" Maximum=""1073741823"" Constant=""false"" />
        <FixedLength DefaultValue=""false"" Constant=""true"" />
      </FacetDescriptions>
    </Type>
  </Types>
</ProviderManifest>";

        private ReadOnlyCollection<EdmFunction> functions;

        public NpgsqlProviderManifest() : base(XmlReader.Create(new StringReader(ManifestXml)))
        {
        }

        /// <summary>The manifest's functions, with SqlServer.STR that SqlFunctions.StringConvert calls.</summary>
        public override ReadOnlyCollection<EdmFunction> GetStoreFunctions()
        {
            // The SqlServer.STR overloads added here (float8 or numeric, optionally with int4
            // length and decimals) are not declared by the Npgsql provider's own manifest, so
            // SqlFunctions.StringConvert works only with this stub. The list is built on the first
            // call and cached in functions for later calls.
            if (functions == null)
            {
                var list = base.GetStoreFunctions().ToList();
                var float8 = StoreType("float8");
                var numeric = StoreType("numeric");
                var int4 = StoreType("int4");
                var varchar = StoreType("varchar");
                foreach (var number in new[] { float8, numeric })
                {
                    list.Add(StoreFunction("SqlServer", "STR", varchar, number));
                    list.Add(StoreFunction("SqlServer", "STR", varchar, number, int4));
                    list.Add(StoreFunction("SqlServer", "STR", varchar, number, int4, int4));
                }

                functions = list.AsReadOnly();
            }

            return functions;
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            var type = storeType.EdmType as PrimitiveType
                ?? throw new ArgumentException("Not a store primitive type: " + storeType.EdmType);
            var edm = PrimitiveType.GetEdmPrimitiveType(type.PrimitiveTypeKind);
            switch (type.Name)
            {
                case "text":
                    return TypeUsage.CreateStringTypeUsage(edm, true, false);
                case "varchar":
                case "bpchar":
                    var fixedLength = type.Name == "bpchar";
                    return TryMaxLength(storeType, out var length)
                        ? TypeUsage.CreateStringTypeUsage(edm, true, fixedLength, length)
                        : TypeUsage.CreateStringTypeUsage(edm, true, fixedLength);
                case "numeric":
                    return TryDecimal(storeType, out var precision, out var scale)
                        ? TypeUsage.CreateDecimalTypeUsage(edm, precision, scale)
                        : TypeUsage.CreateDecimalTypeUsage(edm);
                case "bytea":
                    return TypeUsage.CreateBinaryTypeUsage(edm, false);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            var kind = PrimitiveKind(edmType);
            switch (kind)
            {
                case PrimitiveTypeKind.Boolean: return Default("bool");
                case PrimitiveTypeKind.Byte: return Default("tinyint");
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16: return Default("int2");
                case PrimitiveTypeKind.Int32: return Default("int4");
                case PrimitiveTypeKind.Int64: return Default("int8");
                case PrimitiveTypeKind.Single: return Default("float4");
                case PrimitiveTypeKind.Double: return Default("float8");
                case PrimitiveTypeKind.DateTime: return Default("timestamp");
                case PrimitiveTypeKind.DateTimeOffset: return Default("timestamptz");
                case PrimitiveTypeKind.Time: return Default("interval");
                case PrimitiveTypeKind.Guid: return Default("uuid");
                case PrimitiveTypeKind.Binary: return Default("bytea");
                case PrimitiveTypeKind.Decimal:
                    return TryDecimal(edmType, out var precision, out var scale)
                        ? TypeUsage.CreateDecimalTypeUsage(StoreType("numeric"), precision, scale)
                        : TypeUsage.CreateDecimalTypeUsage(StoreType("numeric"));
                case PrimitiveTypeKind.String:
                    var fixedLength = edmType.Facets.TryGetValue("FixedLength", false, out var f) && f.Value is bool b && b;
                    if (TryMaxLength(edmType, out var length))
                    {
                        return TypeUsage.CreateStringTypeUsage(StoreType(fixedLength ? "bpchar" : "varchar"), true, fixedLength, length);
                    }

                    return fixedLength
                        ? TypeUsage.CreateStringTypeUsage(StoreType("bpchar"), true, true)
                        : TypeUsage.CreateStringTypeUsage(StoreType("text"), true, false);
                default:
                    throw new ProviderIncompatibleException("PostgreSQL has no store type for " + edmType.EdmType.FullName);
            }
        }

        /// <summary>
        /// The Npgsql provider answers here with its store schema definition and mapping. This stub
        /// throws for every information type, so database reverse engineering cannot run against
        /// it.
        /// </summary>
        protected override XmlReader GetDbInformation(string informationType)
        {
            // Only design-time tools (reverse engineering a database) ask for the store schema.
            throw new ProviderIncompatibleException("The store schema description is not provided: " + informationType);
        }

        public override bool SupportsEscapingLikeArgument(out char escapeCharacter)
        {
            escapeCharacter = LikeEscape;
            return true;
        }

        public override string EscapeLikeArgument(string argument)
        {
            return argument
                .Replace(LikeEscape.ToString(), new string(LikeEscape, 2))
                .Replace("%", LikeEscape + "%")
                .Replace("_", LikeEscape + "_");
        }

        public override bool SupportsInExpression()
        {
            return true;
        }

        /// <summary>The primitive kind of a type usage; an enum counts as its underlying type.</summary>
        internal static PrimitiveTypeKind PrimitiveKind(TypeUsage type)
        {
            switch (type.EdmType)
            {
                case PrimitiveType primitive:
                    return primitive.PrimitiveTypeKind;
                case EnumType enumType:
                    return enumType.UnderlyingType.PrimitiveTypeKind;
                default:
                    throw new NotSupportedException("Not a primitive type: " + type.EdmType.FullName);
            }
        }

        internal static bool TryMaxLength(TypeUsage type, out int length)
        {
            length = 0;
            if (type.Facets.TryGetValue("MaxLength", false, out var facet) && !facet.IsUnbounded && facet.Value is int value)
            {
                length = value;
                return true;
            }

            return false;
        }

        internal static bool TryDecimal(TypeUsage type, out byte precision, out byte scale)
        {
            precision = 0;
            scale = 0;
            if (type.Facets.TryGetValue("Precision", false, out var p) && p.Value is byte pv
                && type.Facets.TryGetValue("Scale", false, out var s) && s.Value is byte sv)
            {
                precision = pv;
                scale = sv;
                return true;
            }

            return false;
        }

        private PrimitiveType StoreType(string name)
        {
            return GetStoreTypes().Single(t => t.Name == name);
        }

        private TypeUsage Default(string name)
        {
            return TypeUsage.CreateDefaultTypeUsage(StoreType(name));
        }

        private static EdmFunction StoreFunction(string ns, string name, PrimitiveType returns, params PrimitiveType[] parameters)
        {
            var payload = new EdmFunctionPayload
            {
                IsBuiltIn = true,
                IsComposable = true,
                IsNiladic = false,
                ParameterTypeSemantics = ParameterTypeSemantics.AllowImplicitConversion,
                Schema = null,
                Parameters = parameters.Select((p, i) => FunctionParameter.Create("arg" + i, p, ParameterMode.In)).ToList(),
                ReturnParameters = new[] { FunctionParameter.Create("ReturnType", returns, ParameterMode.ReturnValue) }
            };
            return EdmFunction.Create(name, ns, DataSpace.SSpace, payload, null);
        }
    }
}
