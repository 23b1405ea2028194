// Stand-in for the Fabric Crashlytics crash reporter: it writes what it is given to the log; its test crash throws
// as the real one does.
using UnityEngine;

namespace Fabric.Crashlytics
{
    public class Crashlytics
    {
        public static void SetUserIdentifier(string identifier)
        {
            Debug.Log("Crashlytics user: " + identifier);
        }

        public static void RecordCustomException(string name, string reason, string stackTraceString)
        {
            Debug.Log("Crashlytics exception " + name + ": " + reason + "\n" + stackTraceString);
        }

        // Throws a test exception and reports it without ending the program, as a non-fatal crash.
        public static void ThrowNonFatal()
        {
            try
            {
                throw new System.Exception("Crashlytics test non-fatal exception");
            }
            catch (System.Exception e)
            {
                RecordCustomException("NonFatal", e.Message, e.StackTrace);
            }
        }
    }
}
