using System;

using Autodesk.AutoCAD.DatabaseServices;

namespace Dravidor.AutoCAD
{
	/// <summary>
	/// Starts a transaction on a database, the working database when none is given, and ends it on
	/// Dispose: committed unless AutoCommit was set false, else aborted.
	/// </summary>
	public class AutoTransaction : IDisposable
	{
		public Transaction Transaction { get; private set; }
		public Database Database { get; private set; }
		public bool AutoCommit { get; set; }

		public AutoTransaction() : this(null) { }
		public AutoTransaction(Database database) : this(database, false) { }
		public AutoTransaction(Database database, bool isOpenClose)
		{
			Database = database ?? HostApplicationServices.WorkingDatabase;
			AutoCommit = true;
			var transactionManager = Database.TransactionManager;
			Transaction = isOpenClose ? transactionManager.StartOpenCloseTransaction() : transactionManager.StartTransaction();
		}

		public void Dispose()
		{
			if (Transaction == null)
				return;

			if (AutoCommit)
				Transaction.Commit();
			Transaction.Dispose();
			Transaction = null;
		}
	}
}
