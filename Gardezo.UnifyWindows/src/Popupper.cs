/*
 * Shows alerts, yes/no prompts, action choices and single-line text input as modal dialogs owned
 * by one Owner window. Alert, Prompt and Action run on the dispatcher given at construction and
 * return that work's task. Alert buffers its message box in a queue while the owner is missing or
 * not loaded. Assigning an already-rendered owner, and each ContentRendered of the owner, drain
 * that queue one modal dialog at a time. PromptSingleLineTextInput runs on the calling thread and
 * reports its answer through a TaskCompletionSource once the dialog has closed.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Collections.Concurrent;
using Gardezo.UnifyShared;
using Gardezo.UnifyShared.Enums;
using Gardezo.UnifyShared.Interfaces;
using Gardezo.UnifyWindows.Controls;

namespace Gardezo.UnifyWindows
{
    public class Popupper : IPopupper
    {
        /// <summary>
        /// Alert, Prompt and Action build and show their dialogs through this dispatcher.
        /// </summary>
        private Dispatcher m_dispatcher;

        /// <summary>
        /// Only the setter below writes this field, so the ContentRendered subscription follows it.
        /// </summary>
        private Window m_owner;

        public Popupper(Dispatcher dispatcher)
        {
            m_dispatcher = dispatcher;
        }

        public Window Owner
        {
            get { return this.m_owner; }

            // Unhooks the old owner and hooks the new one. A non-zero render size means the new
            // owner has already rendered, so the queue is drained straight away; the event stays
            // subscribed for later renders.
            set
            {
                if (null != this.m_owner)
                {
                    this.m_owner.ContentRendered -= this.OnOwnerRendered;
                }
                this.m_owner = value;
                if (null != this.m_owner)
                {
                    // if owner is already loaded show directly, otherwise queue it
                    if (0 != this.m_owner.RenderSize.Width || 0 != this.m_owner.RenderSize.Height)
                    {
                        this.OnOwnerRendered(this, EventArgs.Empty);
                    }

                    this.m_owner.ContentRendered += this.OnOwnerRendered;
                }
            }
        }

        /// <summary>
        /// ShowDialog blocks, so queued boxes appear one after another in the order they were
        /// enqueued, each owned by the current Owner.
        /// </summary>
        void OnOwnerRendered(object sender, EventArgs e)
        {
            while (this.m_dialogQueue.TryDequeue(out SimpleMessageBox messageBox))
            {
                messageBox.Owner = this.Owner;
                messageBox.ShowDialog();
            }
        }

        public Task Alert(string title, string message, string cancel)
        {
            // The returned task completes when the lambda ends. For a queued box that is right
            // after enqueueing, before the box is ever shown.
            return this.m_dispatcher.InvokeAsync(() =>
            {
                var messageBox = new SimpleMessageBox()
                {
                    Title = Strings.T(title),
                    MessageText = Strings.T(message),
                    MessageBoxType = MessageBoxButton.OK,
                    OkButtonText = Strings.T(cancel),
                };

                // As Popupper service is created once and injected to UnifyShared before UnifyWindows, Owner
                // persist throughout composition attempts - a valid Owner instance does not imply other properties
                // are initialised, e.g. Language; must then buffer the dialog box if Owner is not ready yet.
                if (this.Owner == null || !this.Owner.IsLoaded)
                {
                    this.m_dialogQueue.Enqueue(messageBox);
                }
                else
                {
                    messageBox.Owner = this.Owner;
                    messageBox.ShowDialog();
                }
            }).Task;
        }

        /// <summary>
        /// Unlike Alert, this does not check IsLoaded; it shows the box at once. The answer is true
        /// only for an OK result; cancelling or closing gives false.
        /// </summary>
        public Task<bool> Prompt(string title, string message, string accept, string cancel)
        {
            return this.m_dispatcher.InvokeAsync(() =>
            {
                var messageBox = new SimpleMessageBox()
                {
                    Title = Strings.T(title),
                    MessageText = Strings.T(message),
                    MessageBoxType = MessageBoxButton.OKCancel,
                    OkButtonText = Strings.T(accept),
                    CancelButtonText = Strings.T(cancel),
                    Owner = this.Owner,
                };

                messageBox.ShowDialog();

                return (MessageBoxResult.OK == messageBox.MessageBoxResult);
            }).Task;
        }

        /// <summary>
        /// Title and button texts go to the task dialog without translation. The result is whatever
        /// the dialog records as its TaskDialogResult.
        /// </summary>
        public Task<string> Action(string title, string cancel, string destruction, params string[] buttons)
        {
            return this.m_dispatcher.InvokeAsync(() =>
            {
                var taskDialog = new SimpleTaskDialog(buttons)
                {
                    Owner = this.Owner,
                    Title = title,
                    DestructiveCommand = destruction,
                    CancelText = cancel
                };

                taskDialog.ShowDialog();

                return taskDialog.TaskDialogResult;
            }).Task;
        }

        /// <summary>
        /// Not marshalled through the dispatcher; the dialog is built and shown on the calling
        /// thread.
        /// </summary>
        public Task<string> PromptSingleLineTextInput(string title, string message, string accept, string cancel, Func<string, string> validator, string initialInput = "")
        {
            TaskCompletionSource<string> tcs = new TaskCompletionSource<string>();
            SimpleMessageBox dialog = new SimpleMessageBox
            {
                Title = Strings.T(title),
                MessageText = Strings.T(message),
                MessageBoxType = MessageBoxButton.OKCancel,
                OkButtonText = Strings.T(accept),
                CancelButtonText = Strings.T(cancel),
                ShowTextBox = true,
                TextBoxInput = initialInput,
                Owner = this.Owner
            };
            // The result is set only from Closed, so the task finishes after the dialog has
            // closed; with OK, a non-null validator message shows an error box and the result is
            // null.
            dialog.Closed += (s, e) =>
            {
                if (dialog.MessageBoxResult == MessageBoxResult.OK)
                {
                    string result = dialog.TextBoxInput;
                    // With no validator, errorMessage is null and the input is accepted. Example:
                    // a validator returning a message key shows an error box with that key
                    // translated, and the task then completes with null.
                    string errorMessage = validator?.Invoke(result);
                    if (errorMessage == null)
                    {
                        tcs.SetResult(result);
                        dialog.Close();
                    }
                    else
                    {
                        var errorBox = new SimpleMessageBox()
                        {
                            Title = Strings.T("Error"),
                            MessageText = Strings.T(errorMessage),
                            MessageBoxType = MessageBoxButton.OK,
                            OkButtonText = Strings.T("Ok"),
                            Owner = this.Owner
                        };
                        errorBox.ShowDialog();
                        tcs.SetResult(null);
                    }
                }
                else
                {
                    tcs.SetResult(null);
                    dialog.Close();
                }
            };
            // ShowDialog blocks here, and the Closed handler sets the task's result before this
            // method returns the task.
            dialog.ShowDialog();
            return tcs.Task;
        }

        /// <summary>
        /// Alerts created before the owner was loaded wait here, in arrival order.
        /// </summary>
        private ConcurrentQueue<SimpleMessageBox> m_dialogQueue = new ConcurrentQueue<SimpleMessageBox>();
    }
}
