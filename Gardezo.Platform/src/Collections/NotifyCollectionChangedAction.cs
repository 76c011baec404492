/*
 * Names the kinds of change a collection event can report.
 */
namespace Gardezo.Platform.Collections;

public enum NotifyCollectionChangedAction
{
	Add,
	Remove,
	Replace,
	Move,
	Reset
}
