/*
 * Wraps mixer failures with the input slots (duplicates removed) and the operation involved,
 * keeping the original message and inner exception. Input and Endpoint return an existing
 * MixerFailureException unchanged, so it is never wrapped twice. Expand recursively flattens
 * nested AggregateExceptions into their leaf exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalreLia.Audio.Mixer
{
    internal sealed class MixerFailureException : Exception
    {
        public IReadOnlyList<int> Slots { get; }
        public string Operation { get; }
        public bool IsRender { get; }
        public MixerFailureException(IEnumerable<int> slots, string operation, Exception error, bool isRender = false)
            : base(error.Message, error) { Slots = slots.Distinct().ToArray(); Operation = operation; IsRender = isRender; }
        public static Exception Input(int slot, string operation, Exception error)
            => error is MixerFailureException ? error : new MixerFailureException([slot], operation, error);
        public static Exception Endpoint(IEnumerable<int> slots, bool render, Exception error)
            => error is MixerFailureException ? error : new MixerFailureException(slots, "キャプチャ", error, render);
        public static IEnumerable<Exception> Expand(Exception error)
            => error is AggregateException a ? a.InnerExceptions.SelectMany(Expand) : [error];
    }
}
