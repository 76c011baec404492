/*
 * Declares four awaited dialogs: an alert, a yes/no prompt, a choice among buttons that returns a
 * string, and a single-line text prompt with a validator.
 */
using System;
using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// The host's dialogs.
    /// </summary>
    public interface IPopupper
    {
        Task Alert(string title, string message, string cancel);

        Task<bool> Prompt(string title, string message, string accept, string cancel);

        Task<string> Action(string title, string cancel, string destruction, params string[] buttons);

        Task<string> PromptSingleLineTextInput(string title, string message, string accept, string cancel, Func<string, string> validator, string initialInput = "");
    }
}
