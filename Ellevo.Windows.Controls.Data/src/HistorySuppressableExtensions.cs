/*
 * Extension methods that suppress history on the target at once and return a disposable token that
 * lifts the suppression when disposed.
 */
using System;
using System.Windows;

namespace Ellevo.Windows.Controls.Data;

public static class HistorySuppressableExtensions
{
	public static IDisposable GetSuppressHistoryToken(this IHistorySuppressable parent, Action? saveAction = null)
	{
		return new SuppressHistoryToken(parent, staticCondition: true, saveAction);
	}

	/// <summary>
	/// A false staticCondition drops the save action, but history is still suppressed.
	/// </summary>
	public static IDisposable GetSuppressHistoryToken(this IHistorySuppressable parent, bool staticCondition, Action? saveAction = null)
	{
		return new SuppressHistoryToken(parent, staticCondition, saveAction);
	}
}
