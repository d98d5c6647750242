/*
 * The metadata collection names for the PostgreSQL provider are published as shared string fields,
 * so callers can pick a schema collection without typing the literal text. Every value is set once
 * in the static constructor and equals its own field name spelled exactly. For example, Tables
 * holds "Tables" and ForeignKeyColumns holds "ForeignKeyColumns". The class has no instance state,
 * and every member is static.
 */
namespace Devart.Data.PostgreSql {
    
    
    /// <summary>
    /// ComVisible exposes the class to COM clients as well as .NET code.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class PgSqlMetaDataCollectionNames {
        
        /// <summary>
        /// The fields are static readonly rather than const, so other assemblies read the value at
        /// run time instead of copying the literal into their own code when compiled.
        /// </summary>
        public static readonly string CompositeTypeAttributes;
        
        public static readonly string MetadataCollections;
        
        public static readonly string ReservedWords;
        
        public static readonly string Users;
        
        public static readonly string UserPrivileges;
        
        public static readonly string Groups;
        
        /// <summary>
        /// DataSourceInformation, DataTypes, ReservedWords and Restrictions have the same spelling
        /// as the matching names in System.Data.Common.DbMetaDataCollectionNames.
        /// </summary>
        public static readonly string DataSourceInformation;
        
        public static readonly string Databases;
        
        public static readonly string Schemas;
        
        /// <summary>
        /// Tables through IndexColumns name collections about table structure, keys and indexes, in
        /// the same order as they are assigned below.
        /// </summary>
        public static readonly string Tables;
        
        public static readonly string Columns;
        
        public static readonly string UniqueKeys;
        
        public static readonly string PrimaryKeys;
        
        public static readonly string ForeignKeys;
        
        public static readonly string ForeignKeyColumns;
        
        public static readonly string Views;
        
        public static readonly string Indexes;
        
        public static readonly string IndexColumns;
        
        /// <summary>
        /// Procedures through Triggers name collections about routines, their arguments, sequences
        /// and triggers.
        /// </summary>
        public static readonly string Procedures;
        
        public static readonly string Functions;
        
        public static readonly string AggregateFunctions;
        
        public static readonly string Arguments;
        
        public static readonly string Sequences;
        
        public static readonly string Triggers;
        
        public static readonly string DataTypes;
        
        public static readonly string Types;
        
        public static readonly string NestedTables;
        
        public static readonly string Operators;
        
        public static readonly string OperatorClasses;
        
        public static readonly string Conversions;
        
        public static readonly string Casts;
        
        public static readonly string Domains;
        
        public static readonly string Languages;
        
        public static readonly string Rules;
        
        public static readonly string Restrictions;
        
        /// <summary>
        /// The runtime runs this once, before the first access to any field. After that no field
        /// can be reassigned, because all of them are readonly.
        /// </summary>
        static PgSqlMetaDataCollectionNames() {
            CompositeTypeAttributes = "CompositeTypeAttributes";
            MetadataCollections = "MetadataCollections";
            ReservedWords = "ReservedWords";
            Users = "Users";
            UserPrivileges = "UserPrivileges";
            Groups = "Groups";
            DataSourceInformation = "DataSourceInformation";
            Databases = "Databases";
            Schemas = "Schemas";
            Tables = "Tables";
            Columns = "Columns";
            UniqueKeys = "UniqueKeys";
            PrimaryKeys = "PrimaryKeys";
            ForeignKeys = "ForeignKeys";
            ForeignKeyColumns = "ForeignKeyColumns";
            Views = "Views";
            Indexes = "Indexes";
            IndexColumns = "IndexColumns";
            Procedures = "Procedures";
            Functions = "Functions";
            AggregateFunctions = "AggregateFunctions";
            Arguments = "Arguments";
            Sequences = "Sequences";
            Triggers = "Triggers";
            DataTypes = "DataTypes";
            Types = "Types";
            NestedTables = "NestedTables";
            Operators = "Operators";
            OperatorClasses = "OperatorClasses";
            Conversions = "Conversions";
            Casts = "Casts";
            Domains = "Domains";
            Languages = "Languages";
            Rules = "Rules";
            Restrictions = "Restrictions";
        }
        
        /// <summary>
        /// The public constructor allows an instance to be created, but an instance adds nothing,
        /// since every member is reached through the type.
        /// </summary>
        public PgSqlMetaDataCollectionNames() {
        }
    }
}
