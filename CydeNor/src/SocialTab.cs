/*
 * Declares the four social views (online players, favourites, requests and messages) as an enum
 * whose values start at zero in declaration order.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;

namespace CydeNor;

internal enum SocialTab
{
    Online,
    Favorites,
    Requests,
    Messages
}
