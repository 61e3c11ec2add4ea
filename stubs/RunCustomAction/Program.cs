/*
 * Stand-in for Windows Installer as the host of the custom actions:
 *   RunCustomAction.exe <Class.Method> [NAME=value ...]
 * makes a Session holding the given properties, calls that [CustomAction] method of
 * CustomActionManaged, then prints its ActionResult and every session property.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Linq;
using System.Reflection;

namespace RunCustomAction
{
    /// <summary>
    /// Runs one [CustomAction] of CustomActionManaged without Windows Installer, with a Session
    /// filled from NAME=value arguments. Unlike an installer host, it exits 0 even when the action
    /// fails; only the printed ActionResult shows the failure.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string[] name = args.Length > 0 ? args[0].Split('.') : new string[0];
            Type type = name.Length == 2 ? typeof(CustomActionManaged.CustomActions).Assembly.GetType("CustomActionManaged." + name[0]) : null;
            MethodInfo method = type?.GetMethod(name[1], BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Session) }, null);
            if (method == null || method.GetCustomAttribute<CustomActionAttribute>() == null)
            {
                Console.Error.WriteLine("usage: RunCustomAction.exe <Class.Method> [NAME=value ...], naming a [CustomAction] of CustomActionManaged");
                return 2;
            }

            var session = new Session();
            foreach (string property in args.Skip(1))
            {
                string[] pair = property.Split(new[] { '=' }, 2);
                if (pair.Length != 2 || pair[0].Length == 0)
                {
                    Console.Error.WriteLine("not a NAME=value property: " + property);
                    return 2;
                }
                session[pair[0]] = pair[1];
            }

            ActionResult result;
            try
            {
                result = (ActionResult)method.Invoke(null, new object[] { session });
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
                result = ActionResult.Failure;
            }

            Console.WriteLine("ActionResult: " + result);
            foreach (var property in session.Properties)
            {
                Console.WriteLine(property.Key + "=" + property.Value);
            }
            return 0;
        }
    }
}
