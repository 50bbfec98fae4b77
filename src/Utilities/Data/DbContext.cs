/*
 * Wraps one lazily created data service and its schema for a connection. It tracks whether a
 * transaction is open and keeps a timestamped log of the SQL it was asked to run. The service is
 * built on first use of DataService, and TransactionSchema is built from that same service.
 * BeginTransaction must come before CommitTransaction or RollbackTransaction. Dispose rolls back
 * any transaction still open, then disposes the service.
 */
using BrareRio.DataAccess;
using BrareRio.DataAccess.Schema;
using System;
using System.Collections.Generic;

namespace BrareRio.DatabaseVersioning.Library.Utilities.Data
{
	internal sealed class DbContext : IDisposable
	{
		private DataService m_DataService;
		private DataSourceSchema m_Schema;
		/// <summary>
		/// True between a successful begin and a commit or successful rollback. It blocks a second
		/// begin.
		/// </summary>
		private bool m_TransactionPending;
		private readonly List<string> m_ExecutedOperations = new List<string>();

		public DbContext(DbConnectionInfo dbConnectionInfo)
		{
			DbConnectionInfo = dbConnectionInfo;
		}

		public DataService DataService
		{
			get { return m_DataService ?? (m_DataService = CreateDataService()); }
			set { m_DataService = value; }
		}

		public DataSourceSchema TransactionSchema
		{
			get { return m_Schema ?? (m_Schema = CreateDataSourceSchema()); }
			set { m_Schema = value; }
		}

		internal List<string> ExecutedEvents
		{
			get { return m_ExecutedOperations; }
		}

		private DbConnectionInfo DbConnectionInfo { get; set; }

		internal void LogSqlEvent(string sql)
		{
			// Each entry is prefixed with local time to a ten-thousandth of a second, for example
			// "14:03:07.1234 : SELECT 1".
			ExecutedEvents.Add(string.Format("{0} : {1}", DateTime.Now.ToString("HH:mm:ss.ffff"), sql));
		}

		private DataService CreateDataService()
		{
			return DataServiceFactory.GetDataService(DbConnectionInfo);
		}

		private DataSourceSchema CreateDataSourceSchema()
		{
			return DataSourceSchemaFactory.GetSchemaUsingDataService(DbConnectionInfo, DataService);
		}

		public void BeginTransaction()
		{
			if (m_TransactionPending)
			{
				throw NewPreexistingTransactionException();
			}

			// The flag is set only after the service call returns, so a begin that fails records
			// no pending transaction.
			DataService.BeginTransaction(IsolationLevel.ReadUncommitted);
			m_TransactionPending = true;
		}

		public void CommitTransaction()
		{
			if (!m_TransactionPending)
			{
				throw NewNoPendingTransactionToCommitException();
			}

			DataService.CommitTransaction();
			m_TransactionPending = false;
		}

		public void RollbackTransaction()
		{
			if (!m_TransactionPending)
			{
				throw NewTransactionRollbackMissingTransactionException();
			}
			// Any exception from the rollback is discarded. The flag is cleared only when the
			// rollback succeeds, so after a failure the transaction still counts as pending.
			try
			{
				DataService.RollbackTransaction();
				m_TransactionPending = false;
			}
			catch
			{

			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				// An open transaction is rolled back here rather than committed.
				if (m_TransactionPending)
				{
					RollbackTransaction();
				}

				DataService.Dispose();
			}
		}

		private static InvalidOperationException NewPreexistingTransactionException()
		{
			throw new InvalidOperationException("Cannot create transaction. There is already a pending transaction.");
		}

		private static InvalidOperationException NewNoPendingTransactionToCommitException()
		{
			throw new InvalidOperationException("Cannot commit transaction. There is no pending transaction.");
		}

		private static InvalidOperationException NewTransactionRollbackMissingTransactionException()
		{
			throw new InvalidOperationException("Cannot rollback transaction. There is no pending transaction.");
		}
	}
}
