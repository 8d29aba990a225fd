/*
 * Entry point: hands one ExampleService to the Windows service control manager through
 * ServiceBase.Run.
 */
using System.ServiceProcess;

namespace Example
{
    #region Program
    public static class Program
    {
        public static void Main()
        {
            ServiceBase.Run(new ExampleService());
        }
    }
    #endregion Program
}
