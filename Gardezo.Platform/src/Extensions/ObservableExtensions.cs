/*
 * Runs an async action whenever the source completes or reports a resumable error. Notifications
 * are materialized so the action can be awaited inside the stream, then dematerialized again.
 */
using R3;

namespace Gardezo.Platform.Extensions;

public static class ObservableExtensions
{
    public static Observable<T> AsyncFinally<T>(this Observable<T> source, Func<Task> action) =>
        source.Materialize()
              .SelectAwait(async (notification, cancellationToken) =>
              {
                  // Sequential awaiting keeps every notification in source order, so the terminal
                  // notification is forwarded only after the action has finished.
                  switch (notification.Kind)
                  {
                      case NotificationKind.OnNext:
                          return notification;
                      // R3 error-resume notifications do not end the stream, so the action runs
                      // once for each of them as well as once on completion.
                      case NotificationKind.OnErrorResume:
                      case NotificationKind.OnCompleted:
                          await action();
                          return notification;
                      default:
                          throw new InvalidOperationException();
                  }
              }, awaitOperation: AwaitOperation.Sequential, configureAwait: true, cancelOnCompleted: false, maxConcurrent: -1)
              .Dematerialize();
}
