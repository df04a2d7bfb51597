using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
	/// <summary>
	/// Contains a dictionary of AutoTransaction's keyed on database.
	/// </summary>
	/// <remarks>
	/// The purpose of this dictionary is to provide transaction
	/// isolation across different databases. It uses the database
	/// as the key into a dictionary of AutoTransaction.
	/// 
	/// This object allows for independent transaction handling on
	/// different databases.  It provides a convenient method for 
	/// database access to generate a transaction as necessary (FindOrAdd)
	/// and tools to commit them at the same time (SetAutoCommitForAll)
	/// </remarks>
	public class AutoTransactions : Dictionary<Database, AutoTransaction>, IDisposable
	{
		public bool IsOpenClose { get; set; }
		protected bool m_isDisposed = false;

		public AutoTransactions() { }
		public AutoTransactions(bool isOpenClose)
		{
			IsOpenClose = isOpenClose;
		}

		/// <summary>
		/// Finds the AutoTransaction object bound to the 
		/// specified database.  Add it if it doesn't exist.
		/// </summary>
		/// <param name="database">Database to use to create the object</param>
		/// <returns>The newly started transaction bound to the database</returns>
		public AutoTransaction FindOrAdd(Database database)
		{
			AutoTransaction tr;
			if (TryGetValue(database, out tr))
				return tr;

			// IsOpenClose is read only here; changing it later leaves existing transactions
			// unchanged.
			tr = new AutoTransaction(database, IsOpenClose);
			this[database] = tr;
			return tr;
		}

		/// <summary>
		/// Gets the DBObject associated with the current database.
		/// </summary>
		/// <param name="objectId">ObjectId of the object to find</param>
		/// <param name="mode">Open mode for the object</param>
		/// <returns>The DBObject to return</returns>
		/// <remarks>
		/// This is similar to AutoTransaction.GetObject, however it is 
		/// used for selecting the proper AutoTransaction to use.
		/// </remarks>
		public DBObject GetObject(ObjectId objectId, OpenMode mode)
		{
			// A null id returns null before any transaction is created.
			if (objectId.IsNull)
				return null;

			// Each object is opened through the transaction of its own database, so objects from
			// several drawings never share a transaction.
			var db = objectId.Database;
			AutoTransaction tr = FindOrAdd(db);
			return tr.Transaction.GetObject(objectId, mode);
		}

		/// <summary>
		/// Sets the AutoCommit flag for all transactions in the collection.
		/// </summary>
		/// <param name="autoCommit">Value for the auto commit flag</param>
		public void SetAutoCommitForAll(bool autoCommit)
		{
			// Only transactions already present are changed; ones added later are not.
			foreach (var kvp in this)
			{
				var tr = kvp.Value;
				tr.AutoCommit = autoCommit;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected void Dispose(bool disposing)
		{
			if (m_isDisposed)
				return;

			// Set first so a repeated Dispose call disposes nothing twice.
			m_isDisposed = true;
			foreach (var kvp in this)
				kvp.Value.Dispose();

			// Emptying the collection keeps FindOrAdd from returning a disposed transaction.
			Clear();
		}
	}
}
