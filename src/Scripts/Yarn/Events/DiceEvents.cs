using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

/// <summary>
/// Maps Yarn dice commands to DiceRoller entries chosen by the int value of DiceRoller.Die.
/// </summary>
public class DiceEvents : YarnEvents
{
	[SerializeField] private List<DieClass> _dice;

	[Serializable]
	public class DieClass
	{
		public DiceRoller diceRoller;
		public DiceRoller.Die dieType;
		private bool _result;
		private bool _rolled;

		public async YarnTask RollDie(int threshold, int bonus, bool alwaysFail = false)
		{
			_result = await diceRoller.RollDie(threshold, bonus, alwaysFail);
			// _rolled is set only after the roll has resolved, so reading the result mid-roll
			// gives false.
			_rolled = true;
		}

		public bool GetResult()
		{
			bool result = _rolled && _result;
			// Reading consumes the result: a second call gives false until the next roll.
			_rolled = _result = false;

			return result;
		}
	}
	protected override void RegisterEvents()
	{
		if (_dialogueRunners.Length == 0)
		{
			return;
		}

		foreach (DialogueRunner dr in _dialogueRunners)
		{
			// The Yarn argument order is die type, threshold, bonus, alwaysFail.
			dr.AddCommandHandler<int, int, int, bool>("rollDie", RollDie);
			dr.AddCommandHandler<int>("hideDie", HideDie);
			dr.AddFunction<int, bool>("getDieResult", GetDieResult);
			dr.AddCommandHandler("test", TestPrint);
		}
	}

	protected override void UnRegisterEvents()
	{
		if (_dialogueRunners.Length == 0)
		{
			return;
		}

		foreach (DialogueRunner dr in _dialogueRunners)
		{
			dr.RemoveCommandHandler("rollDie");
			dr.RemoveFunction("getDieResult");
			dr.RemoveCommandHandler("hideDie");
			dr.RemoveCommandHandler("test");
		}
	}

	public void TestPrint()
	{
		ConDebug.LogWarning("Printing time benchmark..");
	}

	public async YarnTask RollDie(int dieType, int threshold, int increment, bool alwaysFail = false)
	{
		DieClass die = CheckDie(dieType);
		if (die == null)
		{
			return;
		}

		await die.RollDie(threshold, increment, alwaysFail);
	}

	/// <summary>
	/// Polling method that checks if the last "dieType" die has been resolved. Depends on those events being run before. Will reset the die in question. Returns true or false based on Die result, or false entirely if no results.
	/// </summary>
	public bool GetDieResult(int dieType)
	{
		DieClass die = CheckDie(dieType);
		if (die == null)
		{
			return false;
		}

		return die.GetResult();
	}

	public async YarnTask HideDie(int dieType)
	{
		DieClass die = CheckDie(dieType);
		if (die == null)
		{
			return;
		}
		
		ConDebug.Log("hiding die...");
		await die.diceRoller.HideDie();
		ConDebug.Log("Finished hiding die...");
	}


	/// <summary>
	/// Method that checks if a die is valid and exists with the specified die
	/// </summary>
	private DieClass CheckDie(int dieType)
	{
		if (_dice == null || _dice.Count <= 0)
		{
			ConDebug.LogError("DiceEvents: No dice registered.");
			return null;
		}

		if (!Enum.IsDefined(typeof(DiceRoller.Die), dieType))
		{
			ConDebug.LogError($"DiceEvents: DiceRoller.Die doesnt have a die of type {dieType}.");
			return null;
		}

		// Find returns the first match, so a later entry with the same die type is never used.
		DieClass findDie = _dice.Find(x => (int)x.dieType == dieType);
		if (findDie == null)
		{
			ConDebug.LogError($"DiceEvents: No die of type {dieType} registered.");
			return null;
		}

		return findDie;
	}
}
