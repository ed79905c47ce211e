/*
 * Wraps the connection's database transaction so that only a transaction started through this
 * instance is committed or rolled back. If one is already active when beginTransaction runs,
 * UseTransaction stays false and later commit and rollback calls do nothing. Call beginTransaction
 * first; the flag never resets.
 */
namespace Fennotor.Import.SpeedyCraft
{
    public class ManageUSTransaction
    {
        private bool UseTransaction = false;

        private Fennotor.Interop.UniV3.UserConnections.IUniClientConnection Connection;
        
        public ManageUSTransaction(Fennotor.Interop.UniV3.UserConnections.IUniClientConnection conn)
        {
            Connection = conn;
        }

        public  void beginTransaction()
        {
            if (!Connection.US.db.transActive)
            {
                UseTransaction = true;
            }

            if (UseTransaction==true)
            {
                Connection.US.db.beginTrans();
            }

        }

        public  void commitTransaction()
        {
            if (UseTransaction == true)
            {
                Connection.US.db.commitTrans();
            }

        }

        public void rollbackTransaction()
        {
            // The transActive check skips the rollback when no transaction is active any more.
            if (UseTransaction == true && Connection.US.db.transActive)
            {
                Connection.US.db.rollBack();
            }
        }

    }
}
