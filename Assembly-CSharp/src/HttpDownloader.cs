/*
 * Downloads one URL with UnityWebRequest, either appending the body to a GUID-named temp file
 * through resumable Range requests or buffering it whole as text. Start runs DownloadRoutine and
 * SpeedSampleRoutine as coroutines on FileDownloaderManager.Instance; ResumableDownloadHandler
 * hands each chunk to WriteData, which appends it, advances downloadedBytes, rearms a 5-second
 * watchdog and raises progress events. Network and HTTP errors go to HandleError, which restarts
 * at once or after 5 seconds until the retry budget runs out, and each restart resumes from
 * downloadedBytes. The state field gates the public operations, and Pause, Reset and pending
 * restarts coordinate through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

internal sealed class HttpDownloader
{
	public HttpDownloader(string url, HttpDownloader.StorageMode mode = HttpDownloader.StorageMode.Default)
	{
		// Takes the text after the last '/', so ".../packs/level1.bundle" gives "level1.bundle";
		// the temp file still gets its own GUID name.
		this.fileName = Path.GetFileName(url);
		this.storageMode = mode;
		this.url = url;
		this.InitTempFilePath();
	}

	public HttpDownloader(string url, string fileName, HttpDownloader.StorageMode mode = HttpDownloader.StorageMode.Default)
	{
		this.fileName = fileName;
		this.storageMode = mode;
		this.url = url;
		this.InitTempFilePath();
	}

	public string GetTempFilePath()
	{
		return this.tempFilePath;
	}

	public int GetRetryCount()
	{
		return this.retryCount;
	}

	public void ResetRetryCount()
	{
		// -1 makes the next post-increment in HandleError land on 0 rather than 1, so after any
		// received chunk the retry budget starts afresh.
		this.retryCount = -1;
	}

	public long GetTotalBytes()
	{
		return this.totalBytes;
	}

	public bool HasTotalSize()
	{
		return this.hasTotalSize;
	}

	public long GetProgressBytes()
	{
		// In text mode no bytes are counted, so progress stays 0; after success the total is
		// reported, and that total comes only from a Content-Range header.
		if (this.GetStorageMode() != HttpDownloader.StorageMode.NoFileStreaming)
		{
			return (this.state == HttpDownloader.DownloadState.Success) ? this.totalBytes : this.downloadedBytes;
		}
		return 0L;
	}

	public float GetAverageSpeed()
	{
		// Samples are bytes per second, so this is the mean rate over the sample window.
		float sum = 0f;
		for (int i = 0; i < this.speedSamples.Count; i++)
		{
			sum += this.speedSamples[i];
		}
		if (this.speedSamples.Count > 0)
		{
			return sum / this.speedSamples.Count;
		}
		return 0f;
	}

	public void AddSpeedSample(float value)
	{
		this.speedSamples.Add(value);
		// At one sample per 0.1 s, 20 samples cover about the last 2 seconds.
		if (this.speedSamples.Count > 20)
		{
			this.speedSamples.RemoveAt(0);
		}
	}

	public bool IsSpeedKnown()
	{
		return this.speedKnown;
	}

	public string GetSpeedText()
	{
		// speedKnown is set by the first sample, and neither Start nor Reset clears it.
		if (this.speedKnown)
		{
			return FileOperations.FormatSize(this.GetAverageSpeed()) + "Kps";
		}
		return "KpsCalc";
	}

	public float EstimateRemainingTime()
	{
		if (!this.HasTotalSize())
		{
			return -1f;
		}
		// Example: 300000 total, 100000 written and an average of 50000 bytes/s give 4 seconds;
		// long over float divides as float, so an average of 0 yields infinity.
		return (this.GetTotalBytes() - this.downloadedBytes) / this.GetAverageSpeed();
	}

	public string GetRemainingTimeText()
	{
		// Start clears the samples, so for about 2 seconds after every start or restart the
		// placeholder text is returned.
		if (this.speedSamples.Count < 20)
		{
			return "KpsCalc";
		}
		return FileOperations.FormatTime(this.EstimateRemainingTime());
	}

	public string GetFileName()
	{
		return this.fileName;
	}

	private void InitTempFilePath()
	{
		if (this.GetStorageMode() != HttpDownloader.StorageMode.NoFileStreaming)
		{
			// A fresh GUID per instance means only this instance can resume from its file; a new
			// downloader for the same URL starts an empty one.
			this.tempFilePath = FileDownloaderManager.TempFolderPath + this.CreateTempFileName();
		}
	}

	private string CreateTempFileName()
	{
		return string.Format("{0}.temp", Guid.NewGuid());
	}

	private bool WriteData(byte[] data, int dataLength)
	{
		if (this.state != HttpDownloader.DownloadState.Downloading)
		{
			return false;
		}
		// Each chunk rearms a 5-second watchdog that aborts the request if the next chunk doesn't
		// arrive; WriteData is its only caller, so the watchdog is not armed before the first
		// chunk.
		this.StartTimeout(5f);
		try
		{
			this.fileStream.Write(data, 0, dataLength);
			// The file's length and downloadedBytes advance together, which matters because
			// downloadedBytes is the offset of the next Range request.
			this.downloadedBytes += dataLength;
		}
		catch
		{
			// A failed write pauses with FileStreamingError and reports Error; the abort makes
			// DownloadRoutine see a non-Downloading state, so no retry follows.
			if (this.request != null)
			{
				Debug.Log("Write file error!!!!!!!!!!");
				this.error = HttpDownloader.DownloadErrorKind.FileStreamingError;
				this.state = HttpDownloader.DownloadState.Paused;
				this.request.Abort();
			}
			// The bytes the stream still holds can't be written either, so every later close would
			// throw; it is closed now (its handle is released even when that throws).
			try
			{
				this.CloseFileStream();
			}
			catch
			{
				this.fileStream = null;
			}
			if (this.OnStatusChanged != null)
			{
				this.OnStatusChanged(this, HttpDownloader.DownloadEvent.Error);
			}
			return false;
		}
		if (this.OnProgress != null)
		{
			this.OnProgress(this, this.downloadedBytes, this.GetTotalBytes());
		}
		if (this.OnStatusChanged != null)
		{
			this.OnStatusChanged(this, HttpDownloader.DownloadEvent.DownloadProgress);
		}
		return true;
	}

	private void CompleteDownload()
	{
		Debug.Log("CompleteDownload");
		// The temp file is left at tempFilePath; only the stream is closed and the watchdog
		// stopped.
		if (this.GetStorageMode() != HttpDownloader.StorageMode.NoFileStreaming)
		{
			this.StopTimeout();
			if (this.fileStream != null)
			{
				this.fileStream.Dispose();
				this.fileStream = null;
			}
		}
		else
		{
			// Kept here: the request and its handler are disposed once DownloadRoutine ends.
			this.text = this.request.downloadHandler.text;
		}
		// Success makes Start and Reset refuse further calls, and GetProgressBytes then reports
		// the total.
		this.state = HttpDownloader.DownloadState.Success;
		if (this.OnCompleted != null)
		{
			this.OnCompleted(this);
		}
		if (this.OnStatusChanged != null)
		{
			this.OnStatusChanged(this, HttpDownloader.DownloadEvent.Success);
		}
	}

	public string GetText()
	{
		if (this.GetStorageMode() != HttpDownloader.StorageMode.NoFileStreaming)
		{
			Debug.LogError(string.Format("[FileDownloader ({0})] cannot get text in file downloader! use it for small text files only (filePath: {1})", this.GetStorageMode(), this.GetTempFilePath()));
			return string.Empty;
		}
		return this.text;
	}

	private void HandleError()
	{
		// The post-increment compares the old count. After Start(true) with no data between
		// errors, the first error takes 0 to 1 and restarts at once; errors taking it to 2 through
		// 5 raise RestartAfterError and wait 5 s; the next error sees 5, leaves it at 6 and pauses
		// with HttpError. After a received chunk the count is -1, so the next error lands on 0 and
		// takes the delayed path.
		if (this.retryCount++ < 5)
		{
			if (this.state != HttpDownloader.DownloadState.DelayedRestart)
			{
				if (this.retryCount == 1)
				{
					this.Restart();
					return;
				}
				if (this.OnStatusChanged != null)
				{
					this.OnStatusChanged(this, HttpDownloader.DownloadEvent.RestartAfterError);
				}
				this.StartDelayedRestart(5f);
				return;
			}
		}
		else
		{
			this.error = HttpDownloader.DownloadErrorKind.HttpError;
			this.state = HttpDownloader.DownloadState.Paused;
			if (this.OnStatusChanged != null)
			{
				this.OnStatusChanged(this, HttpDownloader.DownloadEvent.Error);
			}
		}
	}

	private void AbortRequest()
	{
		Debug.Log("Abort.");
		if (this.request != null)
		{
			this.request.Abort();
		}
	}

	public void Start(bool nextDownload)
	{
		// Downloading and Success are rejected, so a second Start while a request runs only logs.
		if (this.state == HttpDownloader.DownloadState.Default || this.state == HttpDownloader.DownloadState.Paused || this.state == HttpDownloader.DownloadState.DelayedRestart)
		{
			if (this.GetStorageMode() != HttpDownloader.StorageMode.NoFileStreaming)
			{
				// The stream stays open for the whole request; it is closed by CompleteDownload,
				// DeleteTempFile or a failed write, and reopening closes any earlier one.
				this.OpenFileStream();
			}
			if (nextDownload)
			{
				// Restart passes false so retries keep counting toward the limit of 5; a caller
				// starting afresh passes true.
				this.retryCount = 0;
			}
			if (this.state == HttpDownloader.DownloadState.DelayedRestart)
			{
				this.StopDelayedRestart();
			}
			// Setting the baseline here keeps bytes from an earlier run out of the first speed
			// sample.
			this.lastDownloadedBytes = this.downloadedBytes;
			this.speedSamples.Clear();
			// Set before the routine starts, because WriteData drops chunks and DownloadRoutine
			// skips error handling unless the state is Downloading.
			this.state = HttpDownloader.DownloadState.Downloading;
			// Stops any earlier routine so only one request and one sampler run per downloader; a
			// stopped routine never leaves its using block, so its request is disposed here.
			if (this.downloadCoroutine != null)
			{
				FileDownloaderManager.Instance.StopCoroutine(this.downloadCoroutine);
				this.request.Dispose();
			}
			this.downloadCoroutine = FileDownloaderManager.Instance.StartCoroutine(this.DownloadRoutine());
			if (this.speedCoroutine != null)
			{
				FileDownloaderManager.Instance.StopCoroutine(this.speedCoroutine);
			}
			// Started after DownloadRoutine, which sets isRequesting before its first yield; Unity
			// runs a coroutine up to that yield inside StartCoroutine, so the sampler's loop sees
			// true. In text mode isRequesting stays false and the sampler ends at once.
			this.speedCoroutine = FileDownloaderManager.Instance.StartCoroutine(this.SpeedSampleRoutine());
			if (this.OnStatusChanged != null)
			{
				this.OnStatusChanged(this, HttpDownloader.DownloadEvent.Started);
			}
			return;
		}
		Debug.Log("FileDownloader::startDownloadProcess. isDownloading is false!!!");
	}

	private IEnumerator DownloadRoutine()
	{
		if (this.GetStorageMode() != HttpDownloader.StorageMode.NoFileStreaming)
		{
			using (this.request = new UnityWebRequest(this.url))
			{
				this.lastDownloadedBytes = this.downloadedBytes;
				long offset = this.downloadedBytes;
				this.request.downloadHandler = new HttpDownloader.ResumableDownloadHandler(this, this.request, offset);
				// Example: 40000 bytes already on disk sends "bytes=40000-"; a fresh download
				// sends "bytes=0-".
				this.request.SetRequestHeader("Range", string.Format("bytes={0}-", offset));
				this.isRequesting = true;
				yield return this.request.SendWebRequest();
				this.isRequesting = false;
				this.StopTimeout();
				if (this.request.isNetworkError)
				{
					Debug.Log(string.Format("Network Connection Error!!!!!!!!!! ({0})", this.state));
				}
				if (this.request.isHttpError)
				{
					Debug.Log(string.Format("Http Error!!!!!!!!!! ({0})", this.state));
				}
				// Errors are retried only while still Downloading; Pause and Reset change the
				// state before aborting, so their aborts don't trigger a restart.
				if (this.request.isNetworkError || this.request.isHttpError)
				{
					if (this.state == HttpDownloader.DownloadState.Downloading)
					{
						Debug.Log("ERROR -> Restart!!!!!!!!!");
						this.HandleError();
					}
				}
				else
				{
					this.CompleteDownload();
				}
			}
			yield break;
		}
		using (this.request = new UnityWebRequest(this.url))
		{
			this.request.downloadHandler = new DownloadHandlerBuffer();
			yield return this.request.SendWebRequest();
			this.StopTimeout();
			if (this.request.isNetworkError)
			{
				Debug.LogError(string.Format("Network Connection Error!!!!!!!!!! ({0})", this.state));
			}
			if (this.request.isHttpError)
			{
				Debug.LogError(string.Format("Http Error!!!!!!!!!! ({0})", this.state));
			}
			if (this.request.isNetworkError || this.request.isHttpError)
			{
				if (this.state == HttpDownloader.DownloadState.Downloading)
				{
					Debug.Log("ERROR -> Restart!!!!!!!!!");
					this.HandleError();
				}
			}
			else
			{
				this.CompleteDownload();
			}
		}
		yield break;
	}

	private IEnumerator SpeedSampleRoutine()
	{
		while (this.isRequesting)
		{
			yield return new WaitForSeconds(0.1f);
			this.AddSpeedSample((this.downloadedBytes - this.lastDownloadedBytes) / 0.1f);
			this.lastDownloadedBytes = this.downloadedBytes;
			if (!this.speedKnown)
			{
				this.speedKnown = true;
			}
			// isRequesting is checked again because the 0.1 s wait may outlast the request; once
			// hasTotalSize is set the header is not parsed again.
			if (this.GetStorageMode() != HttpDownloader.StorageMode.NoFileStreaming && !this.HasTotalSize() && this.isRequesting && this.request.GetResponseHeaders() != null && this.request.GetResponseHeaders().ContainsKey("Content-Range"))
			{
				// "bytes 40000-299999/300000": the total length follows the slash.
				string contentRange = this.request.GetResponseHeader("Content-Range");
				this.totalBytes = Convert.ToInt64(contentRange.Substring(contentRange.LastIndexOf('/') + 1));
				this.hasTotalSize = true;
				Debug.Log(string.Format("[Get content range:tmp] ContentRange:{0} -> {1} ({2})", FileOperations.FormatSize(this.totalBytes), this.totalBytes, this.GetFileName()));
			}
		}
		yield break;
	}

	private void Restart()
	{
		// Paused is one of the states Start accepts, so the restart goes through the normal start
		// path with the retry count kept.
		this.state = HttpDownloader.DownloadState.Paused;
		this.Start(false);
	}

	public void Pause()
	{
		// Acts while a request is in flight or a restart is pending; otherwise the call does nothing.
		if (this.state == HttpDownloader.DownloadState.Downloading || this.state == HttpDownloader.DownloadState.DelayedRestart)
		{
			// In text mode isRequesting is never set, so a Downloading text request is not paused
			// here and no event fires.
			if (this.isRequesting || this.state == HttpDownloader.DownloadState.DelayedRestart)
			{
				this.StopTimeout();
				this.StopDelayedRestart();
				if (this.isRequesting)
				{
					this.request.Abort();
				}
				// Clearing this ends the sampler's loop at its next wake-up.
				this.isRequesting = false;
				this.state = HttpDownloader.DownloadState.Paused;
				if (this.OnStatusChanged != null)
				{
					this.OnStatusChanged(this, HttpDownloader.DownloadEvent.Paused);
					return;
				}
			}
		}
		else
		{
			Debug.Log("FileDownloader::pause isDownloading is false!!!");
		}
	}

	public void Reset()
	{
		// A finished download is not reset, so its temp file is kept.
		if (this.state == HttpDownloader.DownloadState.Default || this.state == HttpDownloader.DownloadState.Success)
		{
			Debug.Log("FileDownloader::pause isDownloading is false!!!");
			return;
		}
		this.StopTimeout();
		this.StopDelayedRestart();
		// Unlike Restart, Reset restores the full retry budget and forgets the total size.
		this.retryCount = 0;
		this.totalBytes = 0L;
		this.hasTotalSize = false;
		this.downloadedBytes = 0L;
		this.downloadedBytes = 0L;
		this.speedSamples.Clear();
		// While a request is in flight, it is aborted and the state goes to Default; the temp file
		// is deleted either way, so a later Start begins an empty file at range 0.
		if (this.isRequesting)
		{
			this.state = HttpDownloader.DownloadState.Default;
			this.isRequesting = false;
			this.request.Abort();
		}
		// DeleteTempFile also sets Default and raises Stopped, so Reset reports Stopped even when
		// no request was running.
		this.DeleteTempFile();
	}

	private void CloseFileStream()
	{
		if (this.fileStream != null)
		{
			this.fileStream.Dispose();
			this.fileStream = null;
		}
	}

	private void OpenFileStream()
	{
		if (this.fileStream != null)
		{
			this.CloseFileStream();
		}
		if (File.Exists(this.tempFilePath))
		{
			// Appending keeps the bytes already written, so the file lines up with the Range
			// offset taken from downloadedBytes.
			this.fileStream = new FileStream(this.tempFilePath, FileMode.Append, FileAccess.Write);
			return;
		}
		this.fileStream = new FileStream(this.tempFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
	}

	private void DeleteTempFile()
	{
		// The stream is closed first so this instance does not hold the file open while deleting
		// it.
		this.CloseFileStream();
		try
		{
			if (File.Exists(this.tempFilePath))
			{
				File.Delete(this.tempFilePath);
			}
		}
		catch
		{
			Debug.Log("Cannot delete file (filePath: " + this.tempFilePath + ")");
		}
		// Default is set and Stopped raised even when the delete fails.
		this.state = HttpDownloader.DownloadState.Default;
		if (this.OnStatusChanged != null)
		{
			this.OnStatusChanged(this, HttpDownloader.DownloadEvent.Stopped);
		}
	}

	private IEnumerator DelayedRestartRoutine(float delay)
	{
		// Set before the first yield, so StartDelayedRestart returns with the state already
		// DelayedRestart.
		this.state = HttpDownloader.DownloadState.DelayedRestart;
		Debug.Log(string.Format("Start StartDelayedRestartCoroutine. delay:{0}!!!!!", delay));
		yield return new WaitForSeconds(delay);
		// Pause, Reset or Start during the wait change the state, so a stale timer does not
		// restart.
		if (this.state == HttpDownloader.DownloadState.DelayedRestart)
		{
			this.Restart();
		}
		yield break;
	}

	private void StopDelayedRestart()
	{
		if (this.delayedRestartCoroutine != null)
		{
			FileDownloaderManager.Instance.StopCoroutine(this.delayedRestartCoroutine);
		}
	}

	private void StartDelayedRestart(float delay)
	{
		this.StopDelayedRestart();
		this.delayedRestartCoroutine = FileDownloaderManager.Instance.StartCoroutine(this.DelayedRestartRoutine(delay));
	}

	private IEnumerator TimeoutRoutine(float delay)
	{
		yield return new WaitForSeconds(delay);
		// The abort makes SendWebRequest finish; if the state is still Downloading and the request
		// reports an error, HandleError runs.
		this.AbortRequest();
		yield break;
	}

	private void StopTimeout()
	{
		if (this.timeoutCoroutine != null)
		{
			FileDownloaderManager.Instance.StopCoroutine(this.timeoutCoroutine);
		}
	}

	private void StartTimeout(float timerSec)
	{
		this.StopTimeout();
		this.timeoutCoroutine = FileDownloaderManager.Instance.StartCoroutine(this.TimeoutRoutine(timerSec));
	}

	public HttpDownloader.StorageMode GetStorageMode()
	{
		return this.storageMode;
	}

	public HttpDownloader.DownloadState GetState()
	{
		return this.state;
	}

	public HttpDownloader.DownloadErrorKind GetError()
	{
		return this.error;
	}

	public HttpDownloader.ProgressHandler OnProgress;

	public HttpDownloader.CompletedHandler OnCompleted;

	public HttpDownloader.StatusHandler OnStatusChanged;

	private string url;

	private string tempFilePath;

	/// <summary>
	/// True only while a file-mode request is awaiting its response; Pause and Reset read it to
	/// decide whether to abort.
	/// </summary>
	private bool isRequesting;

	private UnityWebRequest request;

	private FileStream fileStream;

	/// <summary>
	/// Ranges from -1, after a received chunk, to 6, after giving up.
	/// </summary>
	private int retryCount;

	private long totalBytes;

	private bool hasTotalSize;

	private long downloadedBytes;

	/// <summary>
	/// Byte count at the previous speed sample; the gap to downloadedBytes over 0.1 s gives each
	/// sample.
	/// </summary>
	private long lastDownloadedBytes;

	private List<float> speedSamples = new List<float>();

	private bool speedKnown;

	private string fileName;

	/// <summary>
	/// Filled only in text mode, from the buffer handler, on success.
	/// </summary>
	private string text;

	private Coroutine downloadCoroutine;

	private Coroutine speedCoroutine;

	private Coroutine delayedRestartCoroutine;

	private Coroutine timeoutCoroutine;

	private HttpDownloader.StorageMode storageMode;

	private HttpDownloader.DownloadState state;

	/// <summary>
	/// Set when retries run out or a write fails; neither Start nor Reset clears it.
	/// </summary>
	private HttpDownloader.DownloadErrorKind error;

	public enum DownloadEvent
	{
		Started,
		DownloadProgress,
		Paused,
		Stopped,
		Success,
		Error,
		RestartAfterError
	}

	public enum DownloadErrorKind
	{
		Default,
		HttpError,
		ConnectionError,
		FileStreamingError
	}

	public enum StorageMode
	{
		Default,
		NoFileStreaming
	}

	/// <summary>
	/// Start moves Default, Paused or DelayedRestart to Downloading; errors lead to DelayedRestart
	/// or Paused, Reset and DeleteTempFile lead to Default, and CompleteDownload leads to Success.
	/// </summary>
	public enum DownloadState
	{
		Default,
		Downloading,
		Paused,
		DelayedRestart,
		Success
	}

	public delegate void ProgressHandler(HttpDownloader downloader, long receivedBytes, long totalBytes);

	public delegate void CompletedHandler(HttpDownloader downloader);

	public delegate void StatusHandler(HttpDownloader downloader, HttpDownloader.DownloadEvent downloadEvent);

	private sealed class ResumableDownloadHandler : DownloadHandlerScript
	{
		/// <summary>
		/// With a preallocated 2000-byte buffer, Unity fills this buffer and passes at most 2000
		/// bytes to ReceiveData per call.
		/// </summary>
		public ResumableDownloadHandler(HttpDownloader downloader, UnityWebRequest webRequest, long rangeStart) : base(new byte[2000])
		{
			this.Initialize(downloader, webRequest, rangeStart);
		}

		protected override byte[] GetData()
		{
			// No bytes are kept in memory; they all go to the temp file, so there is nothing to
			// return.
			return null;
		}

		protected override bool ReceiveData(byte[] data, int dataLength)
		{
			// When resuming from a nonzero offset, a response without Content-Range resends the
			// file from the start; the bytes on disk are dropped and the download restarts from 0.
			// Returning false makes UnityWebRequest stop the transfer.
			if (this.rangeStart != 0L && !this.webRequest.GetResponseHeaders().ContainsKey("Content-Range"))
			{
				this.downloader.Reset();
				this.downloader.Restart();
				return false;
			}
			// data is the reused buffer, so its Length is the buffer size; dataLength gives how
			// many bytes in it are valid.
			if (data == null || data.Length < 1)
			{
				Debug.Log("Cannot receive data!!");
				return false;
			}
			this.downloader.WriteData(data, dataLength);
			// Any received chunk restores the retry budget, so only consecutive failures without
			// data use it up.
			this.downloader.ResetRetryCount();
			return true;
		}

		private void Initialize(HttpDownloader downloader, UnityWebRequest webRequest, long rangeStart)
		{
			this.startTime = Time.realtimeSinceStartup;
			this.downloader = downloader;
			this.webRequest = webRequest;
			this.rangeStart = rangeStart;
		}

		public ResumableDownloadHandler()
		{
		}

		public long receivedLength;

		public long totalLength;

		private float startTime;

		private HttpDownloader downloader;

		private UnityWebRequest webRequest;

		private long rangeStart;
	}
}
