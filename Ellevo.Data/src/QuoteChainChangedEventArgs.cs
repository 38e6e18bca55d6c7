/*
 * Event arguments naming the kind of quote chain change and the index it concerns; the shared
 * Reset instance carries -1 as its index.
 */
using System;

namespace Ellevo.Data
{
	public class QuoteChainChangedEventArgs : EventArgs
	{
		public static readonly QuoteChainChangedEventArgs Reset = new QuoteChainChangedEventArgs(QuoteChainChangedType.Reset, -1);

		public QuoteChainChangedEventArgs(QuoteChainChangedType changedType, int newIndex)
		{
			ChangedType = changedType;
			NewIndex = newIndex;
		}

		public QuoteChainChangedType ChangedType { get; private set; }
		public int NewIndex { get; private set; }
	}
}
