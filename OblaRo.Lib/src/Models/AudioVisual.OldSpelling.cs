/*
 * Defines a concrete audio-visual media record and its abstract generic base. The base only adds
 * IAudioVisualRecord on top of L1MediaWithFile, and the concrete type fixes the options to
 * EmptyMediaOptions and the children to AudioVisualSegment.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Data;
using OblaRo.Extensions;
using EM = OblaRo.Extensions.MediaExtensions;
using OblaRo.Media;

namespace OblaRo.Models
{
    public class AudioVisual : AudioVisualBase<AudioVisual, EmptyMediaOptions, AudioVisualSegment>
    {
        public AudioVisual() { }
    }

    public abstract class AudioVisualBase<TSelf, TOptions, TChild> : L1MediaWithFile<TSelf, TOptions, TChild>, IAudioVisualRecord
        where TSelf : AudioVisualBase<TSelf, TOptions, TChild>, new() where TOptions : MediaOptions<TOptions>, new()
        where TChild : class, IL2Media, new()
    {
        [ExcludeFromCodeCoverage]
        protected AudioVisualBase()
        {
        }
    }
}
