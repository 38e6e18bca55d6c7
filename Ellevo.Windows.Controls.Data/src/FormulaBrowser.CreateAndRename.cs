/*
 * Creates folders in a user-defined formula tree, moves formulas between folders and visibilities,
 * and refreshes tree branches. A folder name clash is settled by offering the user a generated
 * unique name. A formula move goes through MoveFormula, unless its visibility changes and a
 * different unique symbol is needed, in which case the formula is copied under that name and the
 * original deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using QuadeRex;
using QuadeRex.Functional;
using Ellevo.Data.TorriRix;
using Ellevo.Presentation;
using Ellevo.Data;
using Ellevo.Windows.Native;
using WindowsPath = System.IO.Path;

namespace Ellevo.Windows.Controls.Data;

public partial class FormulaBrowser : Control
{
	/// <summary>
	/// Returns the new folder's id, or null when no unique name is found, the owner window is
	/// closing, or the user declines the rename.
	/// </summary>
	private async Task<Suid?> HandleCreateFolder(UserDefinedSymbolsFacet connection, string folderName, UserDefinedFormulaSymbolTreeBranch parent, string description, UserDefinedFormulaVisibility? visibility)
	{
		if (parent.ChildBranches.Any(c => c.Name == folderName))
		{
			var uniqueFolderName = await UdfNodeNameGenerator.FindUniqueFolderName(parent, folderName);

			if (string.IsNullOrEmpty(uniqueFolderName))
				return null;

			var ownerWindow = Window.GetWindow(this);

			if (ownerWindow.IsClosedOrClosing())
				return null;

			var buttons = new List<string> { "YES", "NO" };

			var message = $"There is already folder with name \"{folderName}\". Do you want to rename to \"{uniqueFolderName}\"?";

			var selectedIndex = MessageDialog.Show(ownerWindow, "Rename Folder", message, buttons);

			// Index 0 is "YES" because it is the first entry in the buttons list.
			if (selectedIndex == 0)
			{
				folderName = uniqueFolderName;
			}
			else
			{
				return null;
			}
		}

		return await connection.CreateFolder(folderName, description, parent.Id, visibility ?? UserDefinedFormulaVisibility.User);
	}

	private async Task<string?> HandleRenameFormula(UserDefinedSymbolsFacet connection, UserDefinedFormulaSymbolTreeLeaf formula, Suid? parentId, UserDefinedFormulaVisibility? visibility)
	{
		// Neither the parent nor the visibility changed, so there is nothing to move.
		if (formula.ParentId == parentId && formula.Visibility == visibility)
			return null;

		if (formula.Visibility != visibility)
		{
			var generatedName = await _nameGenerator.FindUniqueFormulaName(Facet!, formula.Symbol, visibility);

			if (string.IsNullOrEmpty(generatedName))
				return null;

			// When the generated name equals the current symbol, control falls through to the
			// in-place move below.
			if (generatedName != formula.Symbol)
			{
				var newFormula = new UserDefinedFormulaLeaf(formula)
				{
					Symbol = generatedName,
					Visibility = visibility
				};
#pragma warning disable VSTHRD110
				var alias = await TryCopyFormula(connection, newFormula, parentId, visibility);
#pragma warning restore VSTHRD110
				// The original is deleted only after the copy succeeds, so a failed copy leaves
				// the formula intact.
				if (alias != null)
				{
					await TryDeleteFormula(connection, formula);
				}

				return alias;
			}
		}

		var strippedMacro = FormulaUtilities.StripNamespace(formula.Symbol);

		var result = await connection.MoveFormula(strippedMacro, parentId, visibility ?? UserDefinedFormulaVisibility.User, formula.Id);

		return result == true ? formula.Symbol : null;
	}

	private async Task<SymbolTreeBranch> Refresh(SymbolTreeBranch branch)
	{
		// This check runs first, so a branch implementing both interfaces takes the
		// explicit-refresh path.
		if (branch is WithExplicitRefresh refreshable1)
		{
			refreshable1.ExplicitRefresh();

			await branch;
		}
		else if (branch is IRefreshable refreshable)
		{
			refreshable.Refresh();

			await branch;
		}

		// Branches implementing neither interface are returned without being refreshed or awaited.
		return branch;
	}
}
