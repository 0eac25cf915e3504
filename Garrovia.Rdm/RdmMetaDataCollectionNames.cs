/*
 * Names the metadata collections as static strings. DataTypes and MetaDataCollections take their
 * values from System.Data.Common.DbMetaDataCollectionNames, and the others are literal names.
 */
namespace Garrovia.Rdm
{
	public static class RdmMetaDataCollectionNames
	{
		public static readonly string DataTypes = System.Data.Common.DbMetaDataCollectionNames.DataTypes;
		public static readonly string MetaDataCollections = System.Data.Common.DbMetaDataCollectionNames.MetaDataCollections;
		public static readonly string Columns = "Columns";
		public static readonly string ForeignKeys = "ForeignKeys";
		public static readonly string ForeignKeyColumns = "ForeignKeyColumns";
		public static readonly string Indexes = "Indexes";
		public static readonly string IndexColumns = "IndexColumns";
		public static readonly string Tables = "Tables";
	}
}
