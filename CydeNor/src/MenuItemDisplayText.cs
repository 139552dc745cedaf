/*
 * Text block that returns no automation peer, so UI Automation clients don't see it.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CydeNor;

public sealed class MenuItemDisplayText
	: TextBlock
{
	protected override AutomationPeer? OnCreateAutomationPeer()
	{
		return null;
	}
}
