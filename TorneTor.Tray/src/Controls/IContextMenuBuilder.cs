/*
 * Describes a chainable builder for context menus: every add method returns a builder, and
 * BuildForForms or BuildForWPF yields the finished menu as a Windows Forms or WPF view model.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace TorneTor.Tray.Controls
{
	public interface IContextMenuBuilder
	{
		IContextMenuBuilder AddMenuItem(string header, Func<CancellationToken, Task> onMenuItemClick);
		IContextMenuBuilder AddMenuItem(string header, ICommand menuItemClickCommand);
		
		/// <summary>
		/// These overloads also take a callback that receives the menu item and a cancellation
		/// token, for refreshing that item.
		/// </summary>
		IContextMenuBuilder AddMenuItem(string header, 
										Func<CancellationToken, Task> onMenuItemClick, 
										Func<IContextMenuItem, CancellationToken, Task> onRefreshItem);
		
		IContextMenuBuilder AddMenuItem(string header,
										ICommand menuItemClickCommand,
										Func<IContextMenuItem, CancellationToken, Task> onRefreshItem);
		
		IContextMenuBuilder AddSeparator();
		IContextMenuBuilder AddOnOpenAction(Func<IContextMenuViewModel, CancellationToken, Task> onOpenAction);
		IContextMenuBuilder RefreshOnOpen();

		IFormsContextMenuViewModel BuildForForms();
		IWpfContextMenuViewModel BuildForWPF();
	}
}
