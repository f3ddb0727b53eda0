/*
 * Turns the Actions enum into Description/Value pairs, taking the text from each member's
 * DescriptionAttribute, or its name when none is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace ELDADEXRealTimeResponseData.Config
{
	public sealed class RuleAction
	{
		public string Description { get; set; }
		public string Value { get; set; }
		public static List<RuleAction> CreateRuleActionList(bool fullList = true)
		{
			List<RuleAction> ruleActions = new List<RuleAction>();
			foreach (Actions action in Enum.GetValues(typeof(Actions)))
			{
				var memberInfo = action.GetType().GetField(action.ToString());
				var attributes = (DescriptionAttribute[])memberInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
				// With fullList false the three actions that move to admin folders are left out;
				// Value is always the member name.
				if (fullList || (action != Actions.MoveToAdminFolder && action != Actions.MoveToWellKnownAdminFolder && action != Actions.MoveToWellKnownAdminFolderSubfolder))
					ruleActions.Add(new RuleAction() { Description = attributes.Length > 0 ? attributes[0].Description : action.ToString(), Value = action.ToString() });
			}
			return ruleActions;
		}
	}
}
