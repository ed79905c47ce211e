using System;

namespace Fennotor.Sync.SpeedyCraft.Utils
{
    class ComUtils
    {
        /// <summary>
        /// Try to create a COM object using system locale encoded "progId"
        /// </summary>
        /// <param name="progId"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static bool CreateObject(string progId, out object obj)
        {
            /*progids : "UNINET8.TrkOrd" "UNIADO.ORDA" "UNINET8.DRVNYBIL" "UNINET8.ONLINE"*/
            Type myType = Type.GetTypeFromProgID(progId);

            // An unregistered progId makes GetTypeFromProgID return null; the method then
            // returns false.
            var tmpObj = myType == null ? null : Activator.CreateInstance(myType);

            if (tmpObj is null)
            {
                obj = null;
                return false;
            }

            obj = tmpObj;
            return true;
        }
    }
}
