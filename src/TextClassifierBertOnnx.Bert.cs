#pragma warning disable CA1510
#pragma warning disable CA1859
#pragma warning disable IDE0007
#pragma warning disable IDE0130
#pragma warning disable S2259

using CECommon.Structures;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Tokenizers.DotNet;
namespace GarbeTix
{
	/// <summary>
	/// ONNX Runtime implementation of the text classifier using a Hugging Face text-classification model.
	/// </summary>
	/// <remarks>
	/// <para>Applies global and per-type thresholds with optional energy, margin and error-guard gates,
	/// and performs inference via ONNX Runtime and Tokenizers.DotNet.</para>
	/// <para>Usage pattern:</para>
	/// <list type="number">
	/// <item><description>Use <see cref="GetInstance"/> to acquire a shared instance.</description></item>
	/// <item><description>Call <see cref="Initialize"/> to load the model and tokenizer from disk.</description></item>
	/// <item><description>Call <see cref="ClassifyText"/> for inference.</description></item>
	/// <item><description>Call <see cref="ReleaseInstance"/> when done to release resources.</description></item>
	/// </list>
	/// </remarks>
	public class TextClassifierBertOnnx : IDisposable
	{
		#region - 1 Class Variables -

		private static readonly object _lock = new object();
		private static TextClassifierBertOnnx? _instance = null;
		private static int _referenceCount = 0;

		private readonly TextClassifierOnnxOptions _options;
		private const string UnknownLabel = "__unknown__";

		private InferenceSession? _session = null;
		private Tokenizer? _tokenizer = null;
		private Dictionary<int, string>? _id2Label = null;
		private uint _clsTokenId;
		private uint _sepTokenId;
		private long _padTokenId;

		private bool _isInitialized = false;
		private bool _disposed = false;

		private const int MaxLen = 512;    // BERT hard context length
		private const int ChunkBody = MaxLen - 2; // reserve 2 for [CLS] and [SEP]

		/// <summary>Lock object for ONNX Runtime inference operations.</summary>
		private readonly object _inferenceLock = new object();
		#endregion



		#region - 2 Constructors -

		/// <summary>
		/// Initializes a new instance with the specified options.
		/// Use <see cref="GetInstance"/> to obtain a shared instance.
		/// </summary>
		/// <param name="options">The classifier configuration. If null, a default instance is created.</param>
		public TextClassifierBertOnnx(TextClassifierOnnxOptions options)
		{
			this._options = options ?? new TextClassifierOnnxOptions();
		}

		#endregion



		#region - 3 Class Access Methods -

		public static TextClassifierBertOnnx GetInstance(TextClassifierOnnxOptions? options = null)
		{
			lock (_lock)
			{
				// Options are used only by the first caller. Later calls receive the existing
				// instance, and their options are ignored.
				_instance ??= new TextClassifierBertOnnx(options ?? new TextClassifierOnnxOptions());
				_referenceCount++;
				return _instance;
			}
		}

		/// <summary>
		/// Initializes the ONNX session and tokenizer from the locally configured model directory.
		/// </summary>
		/// <param name="progress">Optional reporter for progress messages.</param>
		/// <param name="processId">Identifier used when emitting progress messages.</param>
		/// <returns>True if initialization succeeds; otherwise false.</returns>
		/// <exception cref="ObjectDisposedException">Thrown when this instance has been disposed.</exception>
		public bool Initialize(IProgress<ProgressMessage>? progress = null, int processId = 0)
		{
			lock (_lock)
			{
				ObjectDisposedException.ThrowIf(_disposed, this);
				if (_isInitialized)
					return true;

				try
				{
					if (string.IsNullOrEmpty(_options.LocalModelPath) || !Directory.Exists(_options.LocalModelPath))
					{
						progress?.Report(new ProgressMessage(
							"Onnx model not found at: " + _options.LocalModelPath,
							processId, ProgressTypes.Error));
						return false;
					}

					FileInfo onnxFile = new FileInfo(Path.Combine(_options.LocalModelPath, "model.onnx"));
					if (!onnxFile.Exists)
					{
						progress?.Report(new ProgressMessage(
							"No Onnx model file found in directory: " + _options.LocalModelPath,
							processId, ProgressTypes.Error));
						return false;
					}

					string tokenizerPath = Path.Combine(_options.LocalModelPath, "tokenizer.json");
					if (!File.Exists(tokenizerPath))
					{
						progress?.Report(new ProgressMessage(
							"Tokenizer file not found: " + tokenizerPath,
							processId, ProgressTypes.Error));
						return false;
					}

					OnnxRuntimeNativeLoader.EnsureLoaded();

					SessionOptions sessionOptions = CreateSessionOptions();
					try
					{
						_session = new InferenceSession(onnxFile.FullName, sessionOptions);
					}
					finally
					{
						// Caller-supplied SessionOptions belong to the caller and are left open.
						// Only options created here are disposed once the session has been built.
						if (_options.SessionOptions == null)
							sessionOptions.Dispose();
					}

					if (_options.VerboseLogging)
						progress?.Report(new ProgressMessage("Onnx session created for model: " + onnxFile.Name, processId, ProgressTypes.Info));

					_tokenizer = new Tokenizer(tokenizerPath);

					// Cache CLS/SEP IDs by encoding a single known token, without hardcoding vocab IDs
					uint[] probe = _tokenizer.Encode("a");
					this._clsTokenId = probe[0];
					this._sepTokenId = probe[probe.Length - 1];

					// Load label map from config.json id2label
					this._id2Label = LoadId2Label(_options.LocalModelPath);
					this._padTokenId = LoadPadTokenId(_options.LocalModelPath);

					if (this._id2Label == null || this._id2Label.Count == 0)
					{
						if (_options.VerboseLogging)
							progress?.Report(new ProgressMessage(
								"No id2label mapping found in config.json, labels will use LABEL_N format",
								processId, ProgressTypes.Info));
					}

					_isInitialized = true;

					if (_options.VerboseLogging)
						progress?.Report(new ProgressMessage("TextClassifierBertOnnx initialized successfully", processId, ProgressTypes.Info));

					return true;
				}
				catch (Exception ex)
				{
					// A session created before the failure is closed, so a retry does not leave it open.
					_session?.Dispose();
					_session = null;
					progress?.Report(new ProgressMessage(
						"Failed to initialize TextClassifierBertOnnx: " + ex.Message,
						processId, ProgressTypes.Error));
					return false;
				}
			}
		}
		#endregion



		#region - 4 Main Methods -

		/// <summary>
		/// Classifies text using the ONNX model and returns all class scores.
		/// </summary>
		/// <remarks>
		/// Applies the configured decision logic (per-type / global thresholds, optional margin
		/// and error-guard gates) to the softmax output.
		/// Only the top label is marked <see cref="ClassificationResultOnnx.IsConfident"/> true.
		/// Results are sorted by score descending.
		/// </remarks>
		/// <param name="text">The input text to classify.</param>
		/// <param name="progress">Optional progress reporter.</param>
		/// <param name="processId">Identifier used when emitting progress messages.</param>
		/// <returns>All class scores as <see cref="ClassificationResultOnnx"/> objects, sorted by score descending.</returns>
		/// <exception cref="ObjectDisposedException">Thrown when this instance has been disposed.</exception>
		/// <exception cref="InvalidOperationException">Thrown when initialization fails or inference cannot proceed.</exception>
		public List<ClassificationResultOnnx> ClassifyText(string text,
			IProgress<ProgressMessage>? progress = null,
			int processId = 0)
		{
			return ClassifyTexts(new[] { text }, progress, processId)[0];
		}

		/// <summary>
		/// Classifies texts using the ONNX model and returns all class scores for each input.
		/// </summary>
		/// <param name="texts">The input texts to classify.</param>
		/// <param name="progress">Optional progress reporter.</param>
		/// <param name="processId">Identifier used when emitting progress messages.</param>
		/// <returns>One sorted class-score list per input text.</returns>
		/// <exception cref="ObjectDisposedException">Thrown when this instance has been disposed.</exception>
		/// <exception cref="InvalidOperationException">Thrown when initialization fails or inference cannot proceed.</exception>
		public List<List<ClassificationResultOnnx>> ClassifyTexts(IReadOnlyList<string> texts,
			IProgress<ProgressMessage>? progress = null,
			int processId = 0)
		{
			ObjectDisposedException.ThrowIf(_disposed, this);
			// Initialization runs under _lock, while inference runs under _inferenceLock. Disposal
			// takes _inferenceLock, so a running batch finishes before the session is closed.
			if (!this._isInitialized && !Initialize(progress, processId))
				throw new InvalidOperationException("TextClassifierBertOnnx is not initialized");

			if (_session == null || _tokenizer == null)
				throw new InvalidOperationException("Onnx session or tokenizer is not initialized");

			lock (_inferenceLock)
			{
				// A disposal that ran while this batch waited for the lock has closed the session.
				ObjectDisposedException.ThrowIf(_disposed, this);
				try
				{
					var documentResults = texts
						.Select(_ => new List<ClassificationResultOnnx>())
						.ToList();

					// A window is the unit sent to the model. It is not treated
					// as a separate sample: the windows are pooled back to one
					// prediction for the original document.
					var windows = new List<(int DocumentIndex, uint[] Tokens)>();
					for (int documentIndex = 0; documentIndex < texts.Count; documentIndex++)
					{
						// Blank texts get no windows and so come back as empty lists, the same
						// shape as an unknown prediction.
						if (string.IsNullOrWhiteSpace(texts[documentIndex]))
							continue;
						var contentWindows = CreateContentWindows(texts[documentIndex]);
						windows.AddRange(contentWindows.Select(window => (documentIndex, window)));
					}
					if (windows.Count == 0)
						return documentResults;

					var windowLogits = texts.Select(_ => new List<float[]>()).ToArray();
					// The batch size is clamped to 1..64, so a zero or negative setting still
					// makes progress. Windows from different documents may share a batch, and
					// DocumentIndex routes each result back.
					int batchSize = Math.Clamp(_options.InferenceBatchSize, 1, 64);
					for (int offset = 0; offset < windows.Count; offset += batchSize)
					{
						var batch = windows.Skip(offset).Take(batchSize).ToArray();
						var logits = RunWindowBatch(batch.Select(item => item.Tokens).ToArray());
						for (int position = 0; position < batch.Length; position++)
						{
							int documentIndex = batch[position].DocumentIndex;
							windowLogits[documentIndex].Add(logits[position]);
						}
					}

					for (int document = 0; document < texts.Count; document++)
					{
						if (windowLogits[document].Count == 0)
							continue;
						var pooledLogits = PoolDocumentLogits(windowLogits[document]);
						documentResults[document] = BuildClassificationResults(pooledLogits);
					}
					return documentResults;
				}
				catch (Exception ex)
				{
					progress?.Report(new ProgressMessage(
						"Classification error: " + ex.Message,
						processId, ProgressTypes.Error));
					throw new InvalidOperationException("Failed to classify text batch: " + ex.Message, ex);
				}
			}
		}

		private List<ClassificationResultOnnx> BuildClassificationResults(float[] pooledLogits)
		{
			int labelCount = pooledLogits.Length;
			// With UnknownClass and UnknownClassEnergy, the __unknown__ output is treated as a
			// real class. It is exempt from active-label masking, can win the arg-max, and is
			// hidden from the returned list.
			bool applyErrorGuards = _options.UnknownStrategy.Equals("UnknownClass", StringComparison.OrdinalIgnoreCase)
				|| _options.UnknownStrategy.Equals("UnknownClassEnergy", StringComparison.OrdinalIgnoreCase);
			// Labels omitted from the active set are hard-closed before
			// softmax. UnknownClass keeps the dedicated unknown output.
			if (_options.ActiveLabels != null && _options.ActiveLabels.Count > 0 && this._id2Label != null)
			{
				for (int label = 0; label < pooledLogits.Length; label++)
				{
					if (this._id2Label.TryGetValue(label, out string? labelName)
						&& !_options.ActiveLabels.Contains(labelName)
						&& (!applyErrorGuards || !string.Equals(labelName, UnknownLabel, StringComparison.Ordinal)))
					{
						// -1e9 rather than negative infinity keeps Max, LogSumExp and Softmax
						// finite. After softmax the masked label's probability is effectively
						// zero. This writes into the pooled array in place.
						pooledLogits[label] = -1e9f;
					}
				}
			}

			// Temperature scaling runs after masking and before energy and softmax, so both see
			// the scaled logits. A value of 0 or less, or exactly 1, leaves the logits unchanged.
			if (this._options.BestT > 0 && this._options.BestT != 1.0)
			{
				float temperature = (float)this._options.BestT;
				for (int label = 0; label < pooledLogits.Length; label++)
					pooledLogits[label] /= temperature;
			}

			// Energy is the log-sum-exp of the scaled logits. Larger values mean higher total
			// logit mass, and the energy gates accept values at or above the threshold.
			double energy = LogSumExp(pooledLogits);
			float[] probabilities = Softmax(pooledLogits);
			int topIndex = Enumerable.Range(0, labelCount)
				.OrderByDescending(index => probabilities[index])
				.First();
			// With a single label this falls back to index 0, the top itself. The margin line then
			// ignores it and uses 0 for the runner-up.
			int secondIndex = Enumerable.Range(0, labelCount)
				.Where(index => index != topIndex)
				.OrderByDescending(index => probabilities[index])
				.FirstOrDefault();
			double margin = probabilities[topIndex] - (labelCount > 1 ? probabilities[secondIndex] : 0);
			string topLabel = this._id2Label != null && this._id2Label.TryGetValue(topIndex, out var tl)
				? tl : $"LABEL_{topIndex}";

			// The unknown label is a real model class. It is accepted only
			// when it is the arg-max over all labels, in which case no
			// results are returned.
			if (applyErrorGuards && topLabel.Equals(UnknownLabel, StringComparison.Ordinal))
				return new List<ClassificationResultOnnx>();

			var (isConfident, decisionScore, threshold, thresholdKind) =
				EvaluateConfidence(topLabel, probabilities[topIndex], margin, energy);

			return Enumerable.Range(0, labelCount)
				.OrderByDescending(index => probabilities[index])
				.Where(index => this._id2Label == null || !this._id2Label.TryGetValue(index, out var outputLabel) || !string.Equals(outputLabel, UnknownLabel, StringComparison.Ordinal))
				.Select(index => new ClassificationResultOnnx(
					this._id2Label != null && this._id2Label.TryGetValue(index, out var label) ? label : $"LABEL_{index}",
					probabilities[index],
					index == topIndex && isConfident,
					decisionScore,
					threshold,
					thresholdKind))
				.ToList();
		}

		/// <summary>
		/// Convenience method returning the top N predictions.
		/// </summary>
		/// <param name="text">The input text.</param>
		/// <param name="topN">Number of top predictions to return (default 3).</param>
		/// <param name="progress">Optional progress reporter.</param>
		/// <param name="processId">Identifier used when emitting progress messages.</param>
		/// <returns>The top N classification results.</returns>
		public List<ClassificationResultOnnx> GetTopPredictions(string text, int topN = 3,
			IProgress<ProgressMessage>? progress = null,
			int processId = 0)
		{
			return ClassifyText(text, progress, processId).Take(topN).ToList();
		}

		/// <summary>
		/// Releases the shared instance, decrementing the reference count and disposing resources when it reaches zero.
		/// </summary>
		/// <param name="progress">Optional reporter for diagnostics.</param>
		/// <param name="processId">Identifier used when emitting progress messages.</param>
		public static void ReleaseInstance(IProgress<ProgressMessage>? progress = null,
			int processId = 0)
		{
			lock (_lock)
			{
				// The count stops at 0, so extra releases cannot drive it negative. They are
				// harmless once the instance is gone.
				_referenceCount = Math.Max(0, _referenceCount - 1);
				if (_referenceCount <= 0 && _instance != null)
				{
					_instance.DisposeInternal(progress, processId);
					_instance = null;
					_referenceCount = 0;
				}
			}
		}

		/// <summary>
		/// Forces disposal of the shared instance regardless of reference count.
		/// </summary>
		/// <param name="progress">Optional reporter for diagnostics.</param>
		/// <param name="processId">Identifier used when emitting progress messages.</param>
		public static void ForceShutdown(IProgress<ProgressMessage>? progress = null,
			int processId = 0)
		{
			lock (_lock)
			{
				if (_instance != null)
				{
					_instance.DisposeInternal(progress, processId);
					_instance = null;
					_referenceCount = 0;
				}
			}
		}
		#endregion



		#region - 5 Utility Methods -

		/// <summary>
		/// Removes leading [CLS] and trailing [SEP] special tokens from a tokenized sequence.
		/// </summary>
		private uint[] StripSpecialTokens(uint[] tokenIds)
		{
			if (tokenIds.Length == 0) return tokenIds;
			int start = 0;
			int end = tokenIds.Length;
			// The start and end are checked separately, so a sequence missing either special token
			// keeps its content. The end > start test stops a lone [CLS] from also being counted
			// as [SEP].
			if (tokenIds[0] == this._clsTokenId) start = 1;
			if (end > start && tokenIds[end - 1] == this._sepTokenId) end--;
			return tokenIds[start..end];
		}

		/// <summary>
		/// Converts one document into one or more token windows. Each returned
		/// window is within BERT's context but represents a slice of the same
		/// document, not an independent prediction sample.
		/// The Uniform3 strategy yields at most three 510-token content windows:
		/// position 0 is the header/top, position 1 covers 50%, and position 2
		/// is clamped to the document tail.
		/// </summary>
		private List<uint[]> CreateContentWindows(string text)
		{
			if (this._tokenizer == null)
				return new List<uint[]>();

			uint[] contentTokens = StripSpecialTokens(this._tokenizer.Encode(text));
			if (contentTokens.Length == 0)
				return new List<uint[]>();

			if (contentTokens.Length <= ChunkBody)
				return new List<uint[]> { contentTokens };

			string strategy = this._options.WindowStrategy?.Trim() ?? "LegacyChunks";
			if (strategy.Equals("Head512", StringComparison.OrdinalIgnoreCase))
			{
				return new List<uint[]> { contentTokens[..ChunkBody] };
			}
			if (strategy.Equals("HeadTail", StringComparison.OrdinalIgnoreCase))
			{
				// 255 head tokens plus 255 tail tokens fill the 510-token body exactly. This only
				// runs when the content is longer than 510 tokens, so the head and tail never
				// overlap.
				const int headBody = 255;
				const int tailBody = ChunkBody - headBody;
				uint[] windowTokens = contentTokens[..headBody]
					.Concat(contentTokens[^tailBody..])
					.ToArray();
				return new List<uint[]> { windowTokens };
			}
			if (strategy.Equals("PageAware2", StringComparison.OrdinalIgnoreCase))
			{
				// Pages are split on markers such as [PAGE3], ignoring case. The markers
				// themselves are dropped, and blank pages are discarded before the first two are
				// taken.
				var pages = Regex.Split(text, @"\[PAGE\d+\]", RegexOptions.IgnoreCase)
					.Where(page => !string.IsNullOrWhiteSpace(page))
					.Take(2)
					.ToArray();
				if (pages.Length >= 2)
				{
					// Each page is tokenized on its own and cut to 510 tokens. Each page is scored
					// only from its start, not from the full page.
					var pageWindows = pages
						.Select(page => this.StripSpecialTokens(this._tokenizer.Encode(page.Trim())))
						.Where(tokens => tokens.Length > 0)
						.Select(tokens => tokens[..Math.Min(tokens.Length, ChunkBody)])
						.ToList();
					if (pageWindows.Count > 0)
						return UniqueWindows(pageWindows);
				}
			}
			if (strategy.Equals("FirstTwoLast", StringComparison.OrdinalIgnoreCase))
			{
				var pages = Regex.Split(text, @"\[PAGE\d+\]", RegexOptions.IgnoreCase)
					.Where(page => !string.IsNullOrWhiteSpace(page))
					.ToArray();
				if (pages.Length >= 2)
				{
					// Takes the first two pages plus the last page when there are three or more,
					// each capped at 510 tokens.
					var pageWindows = pages.Take(2)
						.Concat(pages.Length <= 2 ? Array.Empty<string>() : new[] { pages[^1] })
						.Select(page => this.StripSpecialTokens(this._tokenizer.Encode(page.Trim())))
						.Where(tokens => tokens.Length > 0)
						.Select(tokens => tokens[..Math.Min(tokens.Length, ChunkBody)])
						.ToList();
					if (pageWindows.Count > 0)
						return UniqueWindows(pageWindows);
				}
			}
			if (strategy.Equals("Uniform3", StringComparison.OrdinalIgnoreCase)
				|| strategy.Equals("RandomWindowTrain", StringComparison.OrdinalIgnoreCase)
				|| strategy.Equals("PageAware2", StringComparison.OrdinalIgnoreCase)
				|| strategy.Equals("FirstTwoLast", StringComparison.OrdinalIgnoreCase))
			{
				// Start offsets 0, maxStart/2 and maxStart always leave a full 510-token slice in
				// range. Example: 1200 content tokens gives maxStart 690 and windows at 0, 345 and
				// 690. PageAware2 and FirstTwoLast also fall through to here when the text has
				// fewer than two non-blank pages.
				int maxStart = contentTokens.Length - ChunkBody;
				return UniqueWindows(new[] { 0, maxStart / 2, maxStart }.Select(start => contentTokens[start..(start + ChunkBody)]));
			}
			if (strategy.Equals("Uniform5", StringComparison.OrdinalIgnoreCase))
			{
				// Five starts at 0, 1/4, 1/2, 3/4 and the end of the range. Example: maxStart 690
				// gives 0, 172, 345, 517 and 690. Integer division floors each start, so every
				// slice stays within the tokens.
				int maxStart = contentTokens.Length - ChunkBody;
				return UniqueWindows(new[] { 0, maxStart / 4, maxStart / 2, maxStart * 3 / 4, maxStart }
					.Select(start => contentTokens[start..(start + ChunkBody)]));
			}

			// LegacyChunks: consecutive chunks from the start of the document,
			// limited to the configured number of inference chunks.
			int totalChunks = Math.Max(1, (int)Math.Ceiling(contentTokens.Length / (double)ChunkBody));
			int chunkCount = Math.Min(Math.Max(1, _options.InferenceChunks), totalChunks);
			var result = new List<uint[]>(chunkCount);
			for (int chunk = 0; chunk < chunkCount; chunk++)
			{
				int start = chunk * ChunkBody;
				int end = Math.Min(start + ChunkBody, contentTokens.Length);
				result.Add(contentTokens[start..end]);
			}
			return result;
		}

		private static List<uint[]> UniqueWindows(IEnumerable<uint[]> windows)
		{
			var seen = new HashSet<string>(StringComparer.Ordinal);
			var unique = new List<uint[]>();
			foreach (uint[] window in windows)
			{
				if (window.Length == 0)
					continue;
				// The key joins the token IDs as text, so two windows match only when their token
				// sequences are identical. This happens in short documents, where the evenly
				// spaced starts can round to the same slice.
				var key = string.Join(',', window);
				if (seen.Add(key))
					unique.Add(window);
			}
			return unique;
		}

		private float[] PoolDocumentLogits(IReadOnlyList<float[]> windows)
		{
			// A single window is returned as-is, so the pooling mode has no effect. The caller
			// then masks and scales this array in place.
			if (windows.Count == 1)
				return windows[0];

			int labelCount = windows[0].Length;
			float[] pooled = new float[labelCount];
			string pooling = this._options.DocumentPooling?.Trim() ?? "MeanLogits";
			for (int label = 0; label < labelCount; label++)
			{
				if (pooling.Equals("MaxLogits", StringComparison.OrdinalIgnoreCase))
				{
					pooled[label] = windows.Max(window => window[label]);
				}
				else if (pooling.Equals("LogMeanExp", StringComparison.OrdinalIgnoreCase))
				{
					float maximum = windows.Max(window => window[label]);
					// Shifting by the per-label maximum keeps Exp in range. The result is
					// log(mean(exp(x))), which lies between the mean and the maximum of that
					// label's window logits.
					double accumulated = windows.Sum(window => Math.Exp(Math.Clamp(window[label] - maximum, -50f, 50f)));
					pooled[label] = maximum + (float)Math.Log(accumulated / windows.Count);
				}
				else
				{
					double total = 0;
					double totalWeight = 0;
					for (int window = 0; window < windows.Count; window++)
					{
						// FirstWindowWeightedMean weights the first window.
						// Other windows remain 1.
						double weight = pooling.Equals("FirstWindowWeightedMean", StringComparison.OrdinalIgnoreCase) && window == 0
							? this._options.FirstWindowWeight : 1.0;
						total += windows[window][label] * weight;
						totalWeight += weight;
					}
					pooled[label] = (float)(total / totalWeight);
				}
			}
			return pooled;
		}

		/// <summary>
		/// Applies the confidence decision rules:
		/// per-type or global softmax threshold, plus optional energy, margin,
		/// and error-guard gates.
		/// </summary>
		private (bool IsConfident, double DecisionScore, double? Threshold, string Kind)
			EvaluateConfidence(string topLabel, double confidence, double margin, double energy)
		{
			// EnergyOnly uses the global energy threshold as the primary gate,
			// optionally combined with margin and error-guard gates.
			if (this._options.UnknownStrategy.Equals("EnergyOnly", StringComparison.OrdinalIgnoreCase))
			{
				var energyThreshold = this._options.EnergyThreshold;
				// With no EnergyThreshold configured, EnergyOnly never accepts. The energy itself
				// is reported as the decision score.
				bool accepted = energyThreshold.HasValue && energy >= energyThreshold.Value;
				string kind = "global-energy";
				if (this._options.UseMarginThresholds)
				{
					double? marginThreshold = null;
					if (this._options.UsePerTypeThresholds)
						this._options.PerLabelMarginThresholds.TryGetValue(topLabel, out marginThreshold);
					marginThreshold ??= this._options.GlobalMarginThreshold;
					accepted = accepted && marginThreshold.HasValue && margin >= marginThreshold.Value;
					kind += "+margin";
				}
				if (this._options.UseErrorGuard && this._options.PerLabelErrorGuardThresholds.TryGetValue(topLabel, out var guard) && guard.HasValue)
				{
					// The error guard uses a strict greater-than against the top probability,
					// while the other thresholds accept equality.
					accepted = accepted && confidence > guard.Value;
					kind += "+error-guard";
				}
				return (accepted, energy, energyThreshold, kind);
			}

			double? threshold;
			string kindBase;

			if (this._options.UsePerTypeThresholds)
			{
				this._options.PerLabelThresholds.TryGetValue(topLabel, out threshold);
				if (threshold.HasValue)
				{
					kindBase = "per-type-softmax";
				}
				else
				{
					threshold = this._options.GlobalThreshold;
					kindBase = "global-softmax-fallback";
				}
			}
			else
			{
				threshold = this._options.GlobalThreshold;
				kindBase = "global-softmax";
			}

			// A null threshold means never confident, not always. Each later gate can only turn
			// acceptance off, never back on.
			bool isConfident = threshold.HasValue && confidence >= threshold.Value;

			if (this._options.UnknownStrategy.Equals("Energy", StringComparison.OrdinalIgnoreCase)
				|| this._options.UnknownStrategy.Equals("UnknownClassEnergy", StringComparison.OrdinalIgnoreCase))
			{
				isConfident = isConfident && this._options.EnergyThreshold.HasValue && energy >= this._options.EnergyThreshold.Value;
				kindBase += "+global-energy";
			}

			if (this._options.UseMarginThresholds)
			{
				double? marginThreshold = null;
				if (this._options.UsePerTypeThresholds)
					this._options.PerLabelMarginThresholds.TryGetValue(topLabel, out marginThreshold);
				marginThreshold ??= this._options.GlobalMarginThreshold;
				isConfident = isConfident && marginThreshold.HasValue && margin >= marginThreshold.Value;
				kindBase += "+margin";
			}

			if (this._options.UseErrorGuard
				&& this._options.PerLabelErrorGuardThresholds.TryGetValue(topLabel, out var errorGuard)
				&& errorGuard.HasValue)
			{
				isConfident = isConfident && confidence > errorGuard.Value;
				kindBase += "+error-guard";
			}

			return (isConfident, confidence, threshold, kindBase);
		}

		private static double LogSumExp(IReadOnlyList<float> values)
		{
			double maximum = values.Max();
			// When every value is negative infinity, the maximum is returned directly. This avoids
			// the NaN that infinity minus infinity would produce.
			if (double.IsNegativeInfinity(maximum))
				return maximum;
			double sum = 0;
			for (int label = 0; label < values.Count; label++)
				sum += Math.Exp(Math.Clamp(values[label] - maximum, -50, 50));
			return maximum + Math.Log(sum);
		}

		private float[][] RunWindowBatch(IReadOnlyList<uint[]> contentWindows)
		{
			if (this._session == null || contentWindows.Count == 0)
				return Array.Empty<float[]>();
			// Rows are padded to the longest window in the batch plus [CLS] and [SEP], so the
			// width never exceeds 512. Shorter rows keep attention 0 after their [SEP].
			int maxLength = contentWindows.Max(window => window.Length) + 2;
			var inputIds = new DenseTensor<long>(new[] { contentWindows.Count, maxLength });
			var attention = new DenseTensor<long>(new[] { contentWindows.Count, maxLength });

			// When the model config defines a non-zero pad token, padded
			// positions use it; otherwise identifier 0 remains. The
			// attention_mask keeps padded positions out of the result.
			if (this._padTokenId != 0)
			{
				for (int row = 0; row < contentWindows.Count; row++)
				{
					for (int column = 0; column < maxLength; column++)
						inputIds[row, column] = this._padTokenId;
				}
			}

			for (int row = 0; row < contentWindows.Count; row++)
			{
				uint[] window = contentWindows[row];
				inputIds[row, 0] = this._clsTokenId;
				attention[row, 0] = 1;
				for (int column = 0; column < window.Length; column++)
				{
					inputIds[row, column + 1] = window[column];
					attention[row, column + 1] = 1;
				}
				inputIds[row, window.Length + 1] = this._sepTokenId;
				attention[row, window.Length + 1] = 1;
			}

			var inputs = new List<NamedOnnxValue>
			{
				NamedOnnxValue.CreateFromTensor("input_ids", inputIds),
				NamedOnnxValue.CreateFromTensor("attention_mask", attention)
			};
			using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs = this._session.Run(inputs);
			// The first output is read as a [batch, labels] logits tensor. Rows line up with the
			// input windows in order.
			Tensor<float> logits = outputs.First().AsTensor<float>();
			int labelCount = logits.Dimensions[^1];
			var result = new float[contentWindows.Count][];
			for (int row = 0; row < contentWindows.Count; row++)
			{
				result[row] = new float[labelCount];
				for (int label = 0; label < labelCount; label++)
					result[row][label] = logits[row, label];
			}
			return result;
		}

		/// <summary>
		/// Loads the id-to-label mapping from the model's config.json file.
		/// </summary>
		private static Dictionary<int, string>? LoadId2Label(string modelPath)
		{
			string configPath = Path.Combine(modelPath, "config.json");
			if (!File.Exists(configPath)) return null;

			var json = File.ReadAllText(configPath);
			using var doc = System.Text.Json.JsonDocument.Parse(json);
			var root = doc.RootElement;
			if (!root.TryGetProperty("id2label", out var id2labelElement)) return null;
			if (id2labelElement.ValueKind != System.Text.Json.JsonValueKind.Object) return null;

			var dict = new Dictionary<int, string>();
			foreach (var property in id2labelElement.EnumerateObject())
			{
				// Keys that are not integers are skipped. A null label value becomes LABEL_N, the
				// same fallback used for IDs missing from the map.
				if (int.TryParse(property.Name, out int id))
					dict[id] = property.Value.GetString() ?? $"LABEL_{id}";
			}
			return dict;
		}

		private static long LoadPadTokenId(string modelPath)
		{
			try
			{
				string configPath = Path.Combine(modelPath, "config.json");
				if (!File.Exists(configPath)) return 0L;
				using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
				// Any error reading or parsing the file, or a missing or non-numeric pad_token_id,
				// falls back to 0.
				return doc.RootElement.TryGetProperty("pad_token_id", out var padToken)
					&& padToken.ValueKind == System.Text.Json.JsonValueKind.Number
					? padToken.GetInt64() : 0L;
			}
			catch { return 0L; }
		}

		private SessionOptions CreateSessionOptions()
		{
			if (_options.SessionOptions != null)
				return _options.SessionOptions;

			return new SessionOptions
			{
				ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
				InterOpNumThreads = 1,
				IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 1, 8),
				LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_WARNING
			};
		}

		/// <summary>
		/// Computes the softmax function: exp(xi - max) / sum(exp(xj - max)).
		/// </summary>
		private static float[] Softmax(float[] values)
		{
			float max = values.Max();
			// Subtracting the maximum keeps Exp at or below 1, so large logits cannot overflow to
			// infinity.
			var exps = values.Select(v => (float)Math.Exp(v - max)).ToArray();
			float sum = exps.Sum();
			return exps.Select(e => e / sum).ToArray();
		}

		/// <summary>
		/// Internal disposal: closes the ONNX session and tokenizer.
		/// </summary>
		private void DisposeInternal(IProgress<ProgressMessage>? progress = null,
			int processId = 0)
		{
			if (_disposed) return;

			try
			{
				lock (_inferenceLock)
				{
					// The instance is marked disposed before the session and tokenizer close, even
					// if closing them throws. A batch waiting for this lock, and every later call,
					// therefore fails with ObjectDisposedException instead of retrying.
					_disposed = true;
					this._session?.Dispose();
					this._tokenizer?.Dispose();
				}

				if (_options.VerboseLogging)
					progress?.Report(new ProgressMessage("TextClassifierBertOnnx instance disposed", processId, ProgressTypes.Info));
			}
			catch (Exception ex)
			{
				if (_options.VerboseLogging)
					progress?.Report(new ProgressMessage("Error during disposal: " + ex.Message, processId, ProgressTypes.Error));
			}

			_isInitialized = false;
		}

		/// <summary>
		/// Disposes this instance. If this is the shared instance, decrements reference count.
		/// If this is a non-shared instance, disposes directly.
		/// </summary>
		public void Dispose()
		{
			bool isShared;
			lock (_lock)
			{
				// The check happens under _lock, but the release runs after the lock is dropped.
				// ReleaseInstance takes the lock again itself.
				isShared = _instance == this;
			}

			if (isShared)
				ReleaseInstance();
			else
				DisposeInternal();
		}
		#endregion
	}
}
