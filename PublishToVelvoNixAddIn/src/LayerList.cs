/*
 * Mirrors the layers of an ArcMap map into a WinForms CheckedListBox and answers whether a given
 * layer is checked. Populate wraps each layer in a LayerListItem, whose ToString supplies the
 * shown name, then refills the box and ticks the layers that are visible. Methods that touch the
 * box call themselves again on the control's thread when needed. Items and the box entries keep
 * the same index order, which SetDefaultSelection relies on.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ESRI.ArcGIS.Carto;

namespace PublishToVelvoNixAddIn {
    public class LayerList {
        public List<LayerListItem> Items { get; set; }
        public class LayerListItem {
			public ILayer Layer { get; private set; }

            public int Index { get; private set; }

			public LayerListItem(ILayer layer) {
				Layer = layer;
			}

			public override string ToString() {
				return Layer.Name;
			}

            public bool Visible() {
                return Layer.Visible;
            }
		}

        private CheckedListBox checkList;
        public LayerList(CheckedListBox checkedList) {
            checkList = checkedList;
        }

        public void Populate() {
            Populate(ArcMapApplication.Map);
        }

        public void Populate(IMap map) {
            List<ILayer> layers = Layers.ListLayers(map);
            Items = layers.Select(layer => new LayerListItem(layer)).ToList();
            if (Items.Count > 0)
                ControlSync.Form.EnableStartButton();
            // Refresh must fill the box before SetDefaultSelection, which checks entries by index.
            Refresh();
            SetDefaultSelection();
        }

        public void SetDefaultSelection() {
            if (checkList != null) {
                if (checkList.InvokeRequired) {
                    checkList.Invoke(new System.Action(SetDefaultSelection));
                    return;
                }
				// Box index i is used directly into Items, which holds only because Refresh added
				// Items in the same order.
				for (int i = 0; i < checkList.Items.Count; ++i)
					checkList.SetItemChecked(i, Items[i].Visible());
			}
        }

        public void Refresh() {
            if (checkList.InvokeRequired) {
                checkList.Invoke(new System.Action(Refresh));
                return;
            }
            checkList.Items.Clear();
			checkList.Items.AddRange(Items.ToArray());
        }

        public bool IsChecked(ILayer layer) {
            // Layers are matched by reference. SingleOrDefault throws if the same layer appears
            // twice in Items, and a layer not in the list gives false.
            LayerListItem itm = Items.SingleOrDefault(l => l.Layer == layer);
			return itm != null && checkList.CheckedItems.Contains(itm);
		}
    }
}
