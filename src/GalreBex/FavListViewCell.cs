using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using static System.Net.Mime.MediaTypeNames;
using System.Linq.Expressions;

namespace GalreBex;

/// <summary>
/// List cell that adds a destructive Delete context action to remove a favourite.
/// </summary>
public class FavListViewCell : ListViewCell
{
    public FavListViewCell()
    {
        var deleteAction = new MenuItem { Text = "Delete", IsDestructive = true };
        deleteAction.SetBinding(MenuItem.CommandParameterProperty, new Binding("."));
        deleteAction.Clicked += OnDelete;
    
        ContextActions.Add(deleteAction);
    }

    public void OnDelete(object sender, EventArgs e)
    {

        // The cell's binding context is used as the parameter; the tile is unfavourited and the
        // parent list is rebuilt, so a search in progress no longer shows it either.
        Tile tile = ((MenuItem)sender).CommandParameter as Tile;
        tile.ToggleFavourite();

        ((ResultListView<Tile>)this.Parent).ParentList.BuildListCollection();
    }
}
