/*
 * Declares the contract for readers that supply source data as a DataSet.
 */
using System.Data;

namespace MdbConverter
{
	interface IDbReader
	{
		DataSet GetDataset();
	}
}
