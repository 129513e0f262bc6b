/*
 * Wraps one received remote command so that it can be run and its outcome kept. Subclasses supply
 * Execute, and callers go through ExecuteAndSetResult, which stores the outcome in Result next to
 * the Command it answers. CanBeExecute lets a subclass refuse to run and give a description; the
 * base version always accepts.
 */
using Brarovo.Front.Api.MiriZo.RemoteCommands.Models;
using System;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands
{
    public abstract class BaseRemoteCommand : IDisposable
    {
        public RemoteCommandResponse Command { get; private set; }
        public Guid Id => Command.CommandId;
        public RemoteCommandExecuteResult Result { get; private set; }

        protected BaseRemoteCommand(RemoteCommandResponse response)
        {
            Command = response;
        }

        protected abstract RemoteCommandExecuteResult Execute();

        public RemoteCommandExecuteResult ExecuteAndSetResult()
        {
            var result = Execute();
            Result = result;
            return result;
        }

        public virtual bool CanBeExecute(out string description)
        {
            description = null;
            return true;
        }

        public virtual void Dispose()
        {           
        }
    }
}
