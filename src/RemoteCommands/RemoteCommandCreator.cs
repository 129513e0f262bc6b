/*
 * Turns a command's type string into a class in the RemoteCommands.Commands namespace under the
 * executing assembly's name, then creates it with the response as its constructor argument. An
 * unknown type yields null. Any other failure is logged and rethrown.
 */
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.RemoteCommands.Models;
using System;
using System.Reflection;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands
{
    public static class RemoteCommandCreator
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandCreator));
        private static readonly string AssemblyName = Assembly.GetExecutingAssembly().GetName().Name;

        public static BaseRemoteCommand CreateCommand(RemoteCommandResponse response)
        {
            try
            {
                string commandTypeName = GetCommandTypeName(response.Type);
                // The name is built from the assembly name used as the root namespace. Without an
                // assembly qualifier, Type.GetType looks only in the calling assembly and
                // mscorlib, and the match is case-sensitive.
                var type = Type.GetType(AssemblyName + ".RemoteCommands.Commands." + commandTypeName);

                if (type == null)
                {
                    return null;
                }

                // The class needs a constructor that takes a RemoteCommandResponse. A type that is
                // not a BaseRemoteCommand comes back as null through the as cast.
                return Activator.CreateInstance(type, response) as BaseRemoteCommand;
            }
            catch (Exception ex)
            {
                _logger.Error("Error on create command with type '" + response.Type + "'", ex);
                throw;
            }
        }
        private static string GetCommandTypeName(string type)
        {
            if (String.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentNullException("Type of command is not defined");
            }

            // Underscores are removed and the case is kept, so "Reload_Settings" becomes
            // "ReloadSettingsCommand".
            return type.Replace("_", "") + "Command";
        }
    }
}
