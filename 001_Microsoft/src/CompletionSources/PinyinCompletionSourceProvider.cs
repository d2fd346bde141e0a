/*
 * Exports to MEF a completion source provider for C/C++ buffers, keeping one
 * PinyinCompletionSource per text buffer.
 */
using System.ComponentModel.Composition;
using System.Runtime.CompilerServices;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

using PinyinCompletion;

namespace CompletionSources
{
	[Export( typeof( ICompletionSourceProvider ) )]
	[ContentType( "C/C++" )]
	[Name( "中文拼音补全源" )]
	internal sealed class PinyinCompletionSourceProvider : ICompletionSourceProvider
	{
		[MethodImpl( MethodImplOptions.NoInlining )]
		public ICompletionSource TryCreateCompletionSource( ITextBuffer textBuffer )
		{
			// The buffer's property bag caches the source, so later calls for the same buffer
			// reuse the first instance.
			return textBuffer.Properties.GetOrCreateSingletonProperty( () => new PinyinCompletionSource( textBuffer ) );
		}
	}
}
