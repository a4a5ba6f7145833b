/*
 * Fills a list with one item per alias and stores each alias as that item's userData. Choosing an
 * item closes the dialog and then passes the alias to the caller's callback.
 */
using System;

using UnityEngine;

using Data.Json;
using UserInterface.Generic;

namespace UserInterface.Dialogs {
	/// <summary>
	/// Lists the account's aliases; choosing one closes the dialog.
	/// </summary>
	public class UserAliasDialog : Dialog {
		[SerializeField] ListBox m_ListBoxAliases = null;
		[SerializeField] GameObject m_PrefabListBoxTextItem = null;

		Action<UserAlias> m_OnSelectCB;

		public static UserAliasDialog Create(UserAlias[] aliases, Action<UserAlias> onSelectCB) {
			UserAliasDialog dialog = Create<UserAliasDialog>("Dialogs/UserAliasDialog");
			dialog.m_OnSelectCB = onSelectCB;
			// An empty array leaves the list empty, so the callback can never fire.
			foreach (UserAlias alias in aliases) {
				ListBoxItem item = ListBoxItem.Create(dialog.m_PrefabListBoxTextItem, alias.name);
				item.userData = alias;
				dialog.m_ListBoxAliases.AddItem(item);
			}
			dialog.m_ListBoxAliases.onSelectedItemCB += dialog.OnSelect_Alias;
			return dialog;
		}

		void OnSelect_Alias(ListBoxItem item) {
			Close();
			// The cast holds because Create gave every item a UserAlias.
			m_OnSelectCB?.Invoke((UserAlias)item.userData);
		}
	}
}
