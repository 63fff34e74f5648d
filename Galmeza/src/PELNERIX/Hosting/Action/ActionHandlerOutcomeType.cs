/*
 * Action handling outcome: Successful is implicitly 0, Failed is 1.
 */
using System;

namespace PELNERIX.Hosting.Action
{
    public enum ActionHandlerOutcomeType
    {
        Successful,
        Failed
    }
}
