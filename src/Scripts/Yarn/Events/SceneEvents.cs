/*
 * Lets Yarn dialogue change the scene. Objects and cooldown interactions are looked up by the name
 * given in their inspector list, and lights by their GameObject name; they are then activated,
 * hidden, destroyed, faded or started. At start, and whenever ResetObject is called, each listed
 * object is set back to its startState. Destroyed objects are removed from the list, so later
 * resets skip them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Yarn.Unity;

public class SceneEvents : YarnEvents, IResettable
{
	/// <summary>
	/// These entries are structs, so List.Find returns a default entry with a null sceneObject when
	/// no name matches; the null checks below rely on that. With duplicate names, only the first
	/// entry is used.
	/// </summary>
	[SerializeField] private List<SceneObject> _sceneObjects;
    [SerializeField] private NavMeshBaker _playerNavMesh;
    [SerializeField] private List<LightSwitch> _lightSwitches;

    [SerializeField] private List<Cooldown> _cdInteractions;
    [Serializable]
    public struct Cooldown
    {
        public string name;
        public CooldownInteraction interaction;
    }

    [Serializable]
	public struct SceneObject
	{
		public string name;
		public GameObject sceneObject;
        public bool startState;
    }

	protected override void RegisterEvents()
	{
        if (_dialogueRunners.Length == 0)
        {
            return;
        }
        
        foreach (DialogueRunner dr in _dialogueRunners)
        {
            dr.AddCommandHandler<string, bool>("toggleInteractableObject", ToggleInteractableOnObject);
            dr.AddCommandHandler<string>("destroyObject", DestroyObject);
            dr.AddCommandHandler<bool>("recalculatePlayerNavMesh", UpdatePlayerNavMesh);
            dr.AddCommandHandler<string>("activateObject", ActivateObject);
            dr.AddCommandHandler<string>("deactivateObject", DeactivateObject);
            dr.AddCommandHandler<string>("flickerOff", FlickerOff);
            dr.AddCommandHandler<string, float, float, float>("fadeLight", FadeLight);
            dr.AddCommandHandler<string, float>("dimLight", DimLight);
            dr.AddCommandHandler<string, float>("lightUpLight", LightUpLight);
            dr.AddCommandHandler<string>("startCooldown", StartCooldown);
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
            dr.RemoveCommandHandler("toggleInteractableObject");
            dr.RemoveCommandHandler("destroyObject");
            dr.RemoveCommandHandler("recalculatePlayerNavMesh");
            dr.RemoveCommandHandler("activateObject");
            dr.RemoveCommandHandler("deactivateObject");
            dr.RemoveCommandHandler("flickerOff");
            dr.RemoveCommandHandler("fadeLight");
            dr.RemoveCommandHandler("dimLight");
            dr.RemoveCommandHandler("lightUpLight");
            dr.RemoveCommandHandler("startCooldown");
        }
    }

    protected override void OnStart()
    {
        base.OnStart();

        // This runs after base.OnStart, so the objects begin in their configured startState.
        ResetSceneObjects();
    }

    public void ToggleInteractableOnObject(string objectName, bool toggle)
    {
        if (_sceneObjects.Count <= 0) return;
        SceneObject obj = _sceneObjects.Find(obj => obj.name == objectName);
        if (obj.sceneObject == null) return;

        // An unknown name returns silently, but a listed object without an Interactable logs an
        // error.
        Interactable interactable = obj.sceneObject.GetComponent<Interactable>();
        if (interactable == null)
        {
            ConDebug.LogError("Object " + objectName + " doesn't seem to have an Interactable component to deactivate.");
            return;
        }

        if (toggle)
        {
            interactable.TurnOnInteractable();
        }
        else
        {
            interactable.TurnOffInteractable();
        }
    }

    public void DestroyObject(string name)
    {
        if (_sceneObjects.Count <= 0) return;
        SceneObject obj = _sceneObjects.Find(obj => obj.name == name);
        if (obj.sceneObject != null)
        {
            Destroy(obj.sceneObject);
            // Removing the entry stops ResetSceneObjects from calling SetActive on the destroyed
            // object. Remove matches by struct field equality, so it removes the first entry with
            // the same name, object and startState.
            _sceneObjects.Remove(obj);
        }
    }

    public void StartCooldown(string name)
    {
        if (_cdInteractions.Count <= 0)
        {
            return;
        }

        Cooldown cd = _cdInteractions.Find(cd => cd.name == name);
        if (cd.interaction != null)
        {
            ConDebug.Log($"Found cooldown interaction, activating cd!");
            // Forget starts the cooldown without awaiting it, so the dialogue goes on at once.
            cd.interaction.ActivateCooldown().Forget();
        }
    }

    public async YarnTask FlickerOff(string lightName)
    {
        if (_lightSwitches.Count <= 0)
        {
            return;
        }

        // A light name with no match does nothing, and the command completes at once.
        LightSwitch lightSwtich = _lightSwitches.Find(obj => obj.gameObject.name == lightName);
        if (lightSwtich != null)
        {
            await lightSwtich.FlickerOffLights();
        }
    }

    public async YarnTask FadeLight(string lightName, float from, float to, float duration)
    {
        if (_lightSwitches.Count <= 0)
        {
            return;
        }

        LightSwitch lightSwtich = _lightSwitches.Find(obj => obj.gameObject.name == lightName);
        if (lightSwtich != null)
        {
            // The Yarn command takes from, to, duration, but FadeLights takes the duration first,
            // so the arguments are reordered here.
            await lightSwtich.FadeLights(duration, from, to);
        }
    }

    public async YarnTask LightUpLight(string lightName, float duration)
    {
        if (_lightSwitches.Count <= 0)
        {
            return;
        }

        LightSwitch lightSwtich = _lightSwitches.Find(obj => obj.gameObject.name == lightName);
        if (lightSwtich != null)
        {
            // LightUpLight and DimLight are fixed fades that pass the same two endpoint values in
            // opposite order.
            await lightSwtich.FadeLights(duration, 0, -1);
        }
    }

    public async YarnTask DimLight(string lightName, float duration)
    {
        if (_lightSwitches.Count <= 0)
        {
            return;
        }

        LightSwitch lightSwtich = _lightSwitches.Find(obj => obj.gameObject.name == lightName);
        if (lightSwtich != null)
        {
            await lightSwtich.FadeLights(duration, -1, 0);
        }
    }

    public void DeactivateObject(string name)
    {
        if (_sceneObjects.Count <= 0) return;
        SceneObject obj = _sceneObjects.Find(obj => obj.name == name);
        if (obj.sceneObject != null)
        {
            // The entry's startState is left unchanged, so the next reset undoes this.
            obj.sceneObject.SetActive(false);
        }
    }

    public void ActivateObject(string name)
    {
        if (_sceneObjects.Count <= 0) return;
        SceneObject obj = _sceneObjects.Find(obj => obj.name == name);
        if (obj.sceneObject != null)
        {
            obj.sceneObject.SetActive(true);
        }
    }

    public void UpdatePlayerNavMesh(bool modifiers)
    {
    }

    public void ResetSceneObjects()
    {
        foreach (SceneObject obj in _sceneObjects)
        {
            // Each entry is set to its own startState, whatever its current state is.
            obj.sceneObject.SetActive(obj.startState);
        }
    }

    public YarnTask ResetObject()
    {
        ResetSceneObjects();
        // The reset is synchronous, so an already completed task is returned.
        return YarnTask.CompletedTask;
    }

    public ResetPriority GetPriority()
    {
        return ResetPriority.High;
    }
}
