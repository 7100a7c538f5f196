/*
 * Holds whether an investment may proceed, plus an optional message that defaults to empty.
 */
using JaldaRel.SkillTree;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
namespace JaldaRel.Gui;

public class InvestResult
{
	public bool canInvest;

	public string message;

	public InvestResult(bool canInvest, string message = "")
	{
		this.canInvest = canInvest;
		this.message = message;
	}
}
