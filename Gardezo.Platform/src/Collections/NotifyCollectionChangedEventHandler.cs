/*
 * Signature for handlers receiving the sender and the change details.
 */
namespace Gardezo.Platform.Collections;

public delegate void NotifyCollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);
