/*
 * Drives a player on a NavMesh from Input System actions. Movement input moves the agent directly,
 * a dash moves it faster for dashDuration, and a click either interacts with an in-range
 * InteractableObject or sets a ground destination marked by an indicator. Every Update also finds
 * the nearest InteractableObject within its own interactionDistance and moves the selection to it.
 * Handlers subscribe in OnEnable and unsubscribe in OnDisable. isCharacterControlledByPlayer gates
 * every handler and Update.
 */
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

public class TopDownNavMeshController : MonoBehaviour
{

    [SerializeField] private float moveSpeed = 5f;
    [SerializeField] private float dashSpeed = 10f;
    [SerializeField] private float dashDuration = 0.1f;
    /// <summary>
    /// Remaining dash time. It is set to dashDuration when a dash starts and read only while
    /// isDashing, so its initial value isn't used.
    /// </summary>
    private float dashTimer = 0.5f;
    [SerializeField] private LayerMask groundLayer;
    [SerializeField] private GameObject goalIndicatorPrefab;
    [SerializeField] public bool isCharacterControlledByPlayer = true;

    private Vector2 moveInput;
    private NavMeshAgent agent;
    private PlayerControls controls; // Generated input actions class
    private Camera mainCamera;
    private GameObject goalIndicator;
    private Vector3 currentGoal;
    /// <summary>
    /// True while a click destination is being followed; cleared on arrival or when ResetGoal drops
    /// the path.
    /// </summary>
    private bool hasGoal = false;
    private bool isDashing = false;
    private Animator animator;
    private Transform playerChild;
    private InteractableObject currentNearestInteractable;

    private void Awake()
    {
        // Created here because OnEnable, which runs after Awake, subscribes to its actions.
        controls = new PlayerControls();
        agent = GetComponent<NavMeshAgent>();
        mainCamera = Camera.main;
        animator = GetComponentInChildren<Animator>();
        if (transform.childCount > 0)
        {
            playerChild = transform.GetChild(0);
        }
        
        // High-quality obstacle avoidance with priority 50, on Unity's 0–99 scale where a lower
        // number is more important.
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        agent.avoidancePriority = 50;
    }

    private void OnEnable()
    {
        controls.Player.Enable();
        controls.Player.Move.performed += OnMovePerformed;
        controls.Player.Move.canceled += OnMoveCanceled;
        controls.Player.Click.performed += OnClickPerformed;
        controls.Player.Dash.performed += OnDashPerformed;
        controls.Player.Interact.performed += OnInteractionPerformed;
    }

    private void OnDisable()
    {
        controls.Player.Move.performed -= OnMovePerformed;
        controls.Player.Move.canceled -= OnMoveCanceled;
        controls.Player.Click.performed -= OnClickPerformed;
        controls.Player.Dash.performed -= OnDashPerformed;
        controls.Player.Interact.performed -= OnInteractionPerformed;
        // Mirrors OnEnable, so re-enabling doesn't add the handlers twice.
        controls.Player.Disable();
    }

    private void OnDestroy()
    {
        controls?.Dispose();
    }

    public void ToggleCharacterControl(bool enable)
    {
        isCharacterControlledByPlayer = enable;
        // a release while control is off is ignored, so don't keep the held direction
        if (!enable) moveInput = Vector2.zero;
    }

    private void OnMovePerformed(InputAction.CallbackContext context)
    {
        if (!isCharacterControlledByPlayer)
        {
            return;
        }
        
        moveInput = context.ReadValue<Vector2>();
        // Reset current goal when moving manually
        ResetGoal();
    }

    private void OnMoveCanceled(InputAction.CallbackContext context)
    {
        if (!isCharacterControlledByPlayer)
        {
            return;
        }
        
        moveInput = Vector2.zero;
    }

    private void OnClickPerformed(InputAction.CallbackContext context)
{
    if (!isCharacterControlledByPlayer)
    {
       return;
    }
    
    Ray ray = mainCamera.ScreenPointToRay(Mouse.current.position.ReadValue());
    RaycastHit hit;

    // The first raycast hits any layer within 100 units. An interactable that is hit but out of
    // range doesn't block the click, which then falls through to the ground raycast below.
    if (Physics.Raycast(ray, out hit, 100f))
    {
        InteractableObject interactable = hit.collider.GetComponent<InteractableObject>();
        if (interactable != null && Vector3.Distance(transform.position, interactable.transform.position) <= interactable.interactionDistance)
        {
            interactable.Interact();
            return;
        }
    }

    if (Physics.Raycast(ray, out hit, 100f, groundLayer))
    {
        currentGoal = hit.point;
        agent.SetDestination(currentGoal);
        hasGoal = true;

        // Instantiate or move the goal indicator
        Vector3 spawnPosition = currentGoal + new Vector3(0f, 0.05f, 0f);
        Quaternion spawnRotation =  Quaternion.Euler(0f, 0f, 0f);
        // One indicator is reused; later clicks only move it.
        if (goalIndicator == null)
        {
            goalIndicator = Instantiate(goalIndicatorPrefab, spawnPosition, spawnRotation);
        }
        else
        {
            goalIndicator.transform.position = spawnPosition;
            goalIndicator.transform.rotation = spawnRotation;
        }
    }
}

    private void OnDashPerformed(InputAction.CallbackContext context)
    {
        if (!isCharacterControlledByPlayer)
        {
            return;
        }
        
        // A dash press while already dashing is ignored rather than extending the dash.
        if (!isDashing)
        {
            isDashing = true;
            dashTimer = dashDuration;
            SetDashingAnimation(true);
        }
    }

    private void OnInteractionPerformed(InputAction.CallbackContext context)
    {
        if (!isCharacterControlledByPlayer)
        {
            return;
        }
        
        // The distance is checked again because currentNearestInteractable comes from the last
        // Update, and the player may have moved since.
        if (currentNearestInteractable != null && Vector3.Distance(transform.position, currentNearestInteractable.transform.position) <= currentNearestInteractable.interactionDistance)
        {
            currentNearestInteractable.Interact();
        }
    }

    [System.Obsolete]
    private void Update()
    {
        // With control off, selection and movement aren't updated; only the walking animation is
        // forced off.
        if (!isCharacterControlledByPlayer)
        {
            UpdateWalkingAnimation(false);
            return;
        }

        // Detect nearby interactable objects
        InteractableObject[] allInteractables = FindObjectsOfType<InteractableObject>();
        InteractableObject nearestInteractable = null;
        float nearestDistance = float.MaxValue;

        foreach (var interactable in allInteractables)
        {
            float distance = Vector3.Distance(transform.position, interactable.transform.position);
            // Each object uses its own interactionDistance. On equal distances the first one found
            // stays, since the comparison is strict.
            if (distance <= interactable.interactionDistance && distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestInteractable = interactable;
            }
        }

        // Manage selection state
        if (nearestInteractable != currentNearestInteractable)
        {
            if (currentNearestInteractable != null)
            {
                currentNearestInteractable.Deselect();
            }
            if (nearestInteractable != null)
            {
                nearestInteractable.Select();
            }
            currentNearestInteractable = nearestInteractable;
        }

        Vector3 moveDirection = Vector3.zero;
        bool isWalking = false;

        // Branches in priority order: dash, manual input, following a path, arrival, re-pathing. A
        // dash with no input gives a zero direction, so the timer runs but the agent doesn't move.
        if (isDashing)
        {
            dashTimer -= Time.deltaTime;
            // Normalizing stops diagonals from being faster: input (1,1) becomes about (0.71, 0,
            // 0.71).
            moveDirection = new Vector3(moveInput.x, 0, moveInput.y).normalized;
            agent.Move(moveDirection * dashSpeed * Time.deltaTime);
            isWalking = moveDirection.sqrMagnitude > 0.01f;

            if (dashTimer <= 0f)
            {
                isDashing = false;
                SetDashingAnimation(false);
            }
        }
        else if (moveInput.sqrMagnitude > 0.01f)
        {
            moveDirection = new Vector3(moveInput.x, 0, moveInput.y).normalized;
            agent.Move(moveDirection * moveSpeed * Time.deltaTime);
            isWalking = true;
            // Reset current goal when moving manually
            ResetGoal();
        }
        else if (hasGoal && agent.hasPath && agent.remainingDistance > agent.stoppingDistance)
        {
            // Move the agent to the goal if there is a path
            moveDirection = agent.desiredVelocity.normalized;
            // The agent isn't moved here; desiredVelocity only feeds the facing and the walking
            // animation.
            isWalking = true;
        }
        else if (hasGoal && !agent.pathPending && agent.remainingDistance <= agent.stoppingDistance)
        {
            // Destroy the goal indicator once the player reaches the goal
            hasGoal = false;
            if (goalIndicator != null)
            {
                Destroy(goalIndicator);
            }
        }
        else if (hasGoal && !agent.hasPath)
        {
            // Reissue the SetDestination command if the path is no longer valid
            agent.SetDestination(currentGoal);
        }

        UpdateWalkingAnimation(isWalking);

        // Rotate the child to face the movement direction
        if (playerChild != null && moveDirection.sqrMagnitude > 0.01f)
        {
            // A slerp of 0.2 per frame covers a fifth of the remaining angle each frame: a 90°
            // turn closes 18°, then 14.4°, and so on.
            Quaternion toRotation = Quaternion.LookRotation(moveDirection, Vector3.up);
            playerChild.rotation = Quaternion.Slerp(playerChild.rotation, toRotation, 0.2f);
        }
    }

    private void UpdateWalkingAnimation(bool walking)
    {
        if (animator != null)
        {
            animator.SetBool("isWalking", walking);
        }
    }

    private void SetDashingAnimation(bool dashing)
    {
        if (animator != null)
        {
            animator.SetBool("isDashing", dashing);
        }
    }

    private void ResetGoal()
    {
        // Only acts when the agent has a path, so a goal whose path is still pending or missing
        // keeps hasGoal and its indicator.
        if (agent.hasPath)
        {
            agent.ResetPath();
            hasGoal = false;
            if (goalIndicator != null)
            {
                Destroy(goalIndicator);
            }
        }
    }
}
