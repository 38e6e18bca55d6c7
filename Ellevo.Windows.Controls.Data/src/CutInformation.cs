/*
 * Tells whether a cut is in progress and which tree item it concerns.
 */
using System.Windows.Controls;

namespace Ellevo.Windows.Controls.Data;

public record CutInformation(bool Cutting, TreeViewItem Item);
