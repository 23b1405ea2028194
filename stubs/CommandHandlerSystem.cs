// Stand-in for the in-game command console (Opencoding.CommandHandlerSystem): RegisterCommandHandlers collects an
// object's [CommandHandler] methods by name; Run calls one with its arguments converted from text.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Opencoding.CommandHandlerSystem
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandHandlerAttribute : Attribute
    {
        public string Description { get; set; }
    }

    public static class CommandHandlers
    {
        static readonly Dictionary<string, KeyValuePair<object, MethodInfo>> commands =
            new Dictionary<string, KeyValuePair<object, MethodInfo>>();

        const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static void RegisterCommandHandlers(object obj)
        {
            foreach (MethodInfo method in obj.GetType().GetMethods(Methods))
                if (method.GetCustomAttribute<CommandHandlerAttribute>() != null)
                    commands[method.Name] = new KeyValuePair<object, MethodInfo>(obj, method);
        }

        public static void UnregisterCommandHandlers(object obj)
        {
            foreach (var entry in new List<KeyValuePair<string, KeyValuePair<object, MethodInfo>>>(commands))
                if (ReferenceEquals(entry.Value.Key, obj)) commands.Remove(entry.Key);
        }

        // Runs a registered command; returns null when it ran, otherwise what went wrong (an exception it threw too).
        public static string Run(string name, string[] args)
        {
            if (!commands.TryGetValue(name, out var command)) return "unknown command: " + name;
            ParameterInfo[] parameters = command.Value.GetParameters();
            if (args.Length != parameters.Length)
                return name + " takes " + parameters.Length + " argument(s)";
            object[] values = new object[args.Length];
            try
            {
                for (int i = 0; i < args.Length; i++)
                    values[i] = Convert.ChangeType(args[i], parameters[i].ParameterType);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException)
            {
                return "bad argument for " + name + ": " + e.Message;
            }
            try
            {
                command.Value.Invoke(command.Key, values);
            }
            catch (TargetInvocationException e)
            {
                UnityEngine.Debug.LogException(e.InnerException);
                return name + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message;
            }
            return null;
        }
    }
}
