/*
 * Reveals a TextMeshPro text one character at a time by raising maxVisibleCharacters, waiting out
 * frame time between characters at the given rate. Each action markup handler is awaited before
 * every character appears. Counting starts from the characters already visible, and on
 * cancellation the whole text is shown at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using Yarn.Markup;
using Yarn.Unity;

public class Typewriter : MonoBehaviour
{
    public static async YarnTask RunTypewriter(TMP_Text entry, MarkupParseResult line, IEnumerable<IActionMarkupHandler> actionMarkupHandlers, float charPerSecond, CancellationToken cancellationToken, int markupOffset = 0)
    {
        if (entry == null)
        {
            ConDebug.LogWarning("No text tmp_text provided to typewriter.");
            return;
        }
        
        // let the typewriter start
        foreach (var handler in actionMarkupHandlers)
        {
            handler.OnLineDisplayBegin(line, entry);
        }

        // this was the time in seconds last stored by the typewriter
        var secondsPerCharacter = 0.0;
        // A zero or negative rate leaves this at zero, so no frame is waited. At 20 characters per
        // second it is 0.05 s.
        if (charPerSecond > 0) secondsPerCharacter = (1.0d / charPerSecond);

        // get count of the characters we're going to show
        var visibleCharacterCount = entry.GetTextInfo(line.Text).characterCount;
        if (visibleCharacterCount <= 0 && line.Text.Length > 0)
        {
            visibleCharacterCount = line.Text.Length;
        }

        // The accumulated delay
        var accumulatedDelay = secondsPerCharacter;

        // The delay starts full, so the first character appears without waiting. After that, a
        // 0.05 s step at about 60 frames per second waits three frames, and any time beyond the
        // step is dropped rather than carried over.
        for (var currentCharacterIndex = entry.maxVisibleCharacters; currentCharacterIndex < visibleCharacterCount;
             currentCharacterIndex++)
        {
            while (!cancellationToken.IsCancellationRequested && accumulatedDelay < secondsPerCharacter)
            {
                var timeBeforeYield = Time.timeAsDouble;
                await YarnTask.Yield();
                var timeAfterYield = Time.timeAsDouble;
                accumulatedDelay += (timeAfterYield - timeBeforeYield);
            }

            foreach (var handler in actionMarkupHandlers)
            {
                // Each handler is awaited in turn; its cancellation is swallowed so the character
                // is still revealed.
                await handler.OnCharacterWillAppear(currentCharacterIndex + markupOffset, line, cancellationToken)
                    .SuppressCancellationThrow();
            }

            //Increment the letters that are shown
            entry.maxVisibleCharacters += 1;

            // Consume the accumulated delay
            accumulatedDelay = 0;

            // After cancellation one more character is revealed before the loop stops, and the
            // assignment below then shows the rest.
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
        }

        entry.maxVisibleCharacters = visibleCharacterCount;
    }
}
