/*
 * Renders serialized rich text into a GPU texture for a timeline text source and draws that
 * texture each frame. Resource creation runs on a thread-pool item that fills an
 * AsyncResourceCreateInfo, and isResourceReady polls it and adopts the texture and vertex. Each
 * frame, onPreDraw either bakes the text synchronously or hands the schedule to a background
 * thread that does the same work. Baking parses the blocks into geometry, rasterizes them into a
 * BitmapSource, and copies pixels into the texture. Fields shared with the worker are guarded by
 * mLock, and OnDraw blits under the same lock. In staff-roll mode the baked bitmap is taller than
 * the view so that scrolling can reuse it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Threading;

namespace melvimex {
	public sealed partial class SourceText : TextSourceElement {
		/// <summary>
		/// Replaced in OnCreateInstanceResource and nulled in OnClearInstanceResource and deepCopy,
		/// so lockMember is usable only while instance resources exist.
		/// </summary>
		object mLock = new object();
		/// <summary>
		/// Pending creation handshake: set in OnCreateInstanceResource, and cleared by
		/// isResourceReady on success or by OnClearInstanceResource.
		/// </summary>
		AsyncResourceCreateInfo mAsyncResourceCreateInfo;
		Vertex mVertex;
		DynamicTexture mDynamicTexture;
		/// <summary>
		/// Set once pixels have been transferred into the texture; isReadyToDraw reports it, and
		/// updatePropertyParameter forces a redraw while it is false.
		/// </summary>
		bool mDirty;
		/// <summary>
		/// True while a rebuild is in progress in drawTextToDynamicTexture; OnDraw skips drawing
		/// while it is set.
		/// </summary>
		bool mRequestRendering;
		BaseTextProperty mBaseTextProperty;
		List<FlowDocumentHelper.DrawFormattedTextGeometryInfo> mDrawFormattedTextGeometryInfoList;
		/// <summary>
		/// Area covered by the baked bitmap (mContainer), in text coordinates.
		/// </summary>
		System.Windows.Rect mPrevRenderingRect;
		/// <summary>
		/// Area currently visible; the bitmap is rebaked only when this leaves mPrevRenderingRect.
		/// </summary>
		System.Windows.Rect mRenderingRect;
		System.Windows.Rect mPrevTextRect;
		bool mPrevIntersectsWithText;
		int mPrevTextDispCount;
		/// <summary>
		/// Display count used for the last bake; starts at int.MinValue so the first comparison
		/// always forces a bake.
		/// </summary>
		int mBakedTextDispCount;
		int mPrevBakedRow;
		int mBakedRow;
		bool mPrevWordContinued;
		BitmapSource mContainer;
		double mPrevScrollSpeedOffset;
		/// <summary>
		/// Staff-roll bitmaps are baked this many times taller than the view; for example, height
		/// 1080 gives a 2160-pixel surface.
		/// </summary>
		static double myStaffRollBakeFactor = 2.0;
		// worker-thread
		bool mAsyncThreadKeepAlive;
		Exception mAsyncThreadException;
		Thread mAsyncWorkThread;
		DrawSchedule mAsyncSchd;


		void lockMember() {
			Monitor.Enter(mLock);
		}

		void unlockMember() {
			Monitor.Exit(mLock);
		}

		/// <summary>
		/// Runs on the thread pool and reports through info rather than by return value. Cancel is
		/// checked before creation, after the texture is created and after results are stored, and
		/// a cancel disposes whatever was built and clears info. IsProcess is cleared last, so a
		/// reader that sees it false can trust Success and the resources.
		/// </summary>
		static void threadCreateResource(Object state) {
			AsyncResourceCreateInfo info = state as AsyncResourceCreateInfo;
			if ( info != null ) {
				DynamicTexture resource = null;
				Vertex vertex = null;
				try {
					if ( info.Cancel ) {
						throw new CreateResourceAbortException("canceled createResource");
					}
					resource = new DynamicTexture(info.Width, info.Height, ColorFmt.ARGB32);
					if ( info.Cancel ) {
						throw new CreateResourceAbortException("canceled createResource");
					}
					if ( resource != null ) {
						vertex = Drawing.CreateRectVertex(1, resource.Width, resource.Height, true);
						info.DynamicTexture = resource;
						info.Vertex = vertex;
						info.Success = true;
						if ( info.Cancel ) {
							throw new CreateResourceAbortException("canceled createResource");
						}
					}
				}
				catch ( CreateResourceAbortException ex ) {
					Debug.Print("(dispose)create resource thread exception : "+ex.Message );
					if ( resource != null ) {
						resource.Dispose();
					}
					if ( vertex != null ) {
						vertex.Dispose();
					}
					info.DynamicTexture = null;
					info.Vertex = null;
					info.RaiseException = ex;
					info.Success = false;
				}
				catch ( ThreadAbortException ) {
					Debug.Print("create resource thread abort!");
					Debug.Assert(false);
				}
				catch ( Exception ex ) {
					Debug.Print("create resource thread exception : "+ex.Message );
					info.RaiseException = ex;
					info.Success = false;
				}
				info.IsProcess = false;
			}
		}

		/// <summary>
		/// When a resource is Ready it is disposed directly. Otherwise a pending creation is
		/// flagged Cancel, so a worker still running disposes its own objects at its next check.
		/// The state always ends as None.
		/// </summary>
		void clearInstanceResource() {
			if ( InstanceResourceState != ResourceState.None ) {
				stopAsyncWork();
			}
			if ( InstanceResourceState == ResourceState.Ready ) {
				stopAsyncWork();
				Vertex vertex = mVertex;
				if ( vertex != null ) {
					vertex.Dispose();
					mVertex = null;
				}
				DynamicTexture resource = mDynamicTexture;
				if ( resource != null ) {
					resource.Dispose();
					mDynamicTexture = null;
				}
			}
			else {
				AsyncResourceCreateInfo info = mAsyncResourceCreateInfo;
				if ( info != null ) {
					info.Cancel = true;
					// A finished success that isResourceReady has not collected is released here.
					if ( !info.IsProcess && info.Success ) {
						info.Vertex.Dispose();
						info.DynamicTexture.Dispose();
					}
				}
			}
			InstanceResourceState = ResourceState.None;
		}

		/// <summary>
		/// Bakes text into mDynamicTexture in three stages, each skipped when cached state still
		/// holds: it parses geometry when rendering is requested or nothing is cached, rasterizes a
		/// bitmap when the visible rect leaves the baked area or the count or row changes, and
		/// uploads pixels when the view moved or the bitmap changed. With redraw true in staff-roll
		/// mode, only the visible slice is uploaded into a text-sized texture. With redraw false,
		/// the whole surface is uploaded and OnDraw shifts it.
		/// </summary>
		unsafe void drawTextToDynamicTexture(bool redraw) {
			BaseTextProperty textProp = mBaseTextProperty;
			int surfaceWidth = textProp.width;
			int surfaceHeight;
			if ( textProp.isStaffRollMode ) {
				surfaceHeight = (int)( myStaffRollBakeFactor * textProp.height );
			}
			else {
				surfaceHeight = textProp.height;
			}
			double resolutionWidth = textProp.width;
			double resolutionHeight = textProp.height;
			List<FlowDocumentHelper.DrawFormattedTextGeometryInfo> result = mDrawFormattedTextGeometryInfoList;
			BitmapSource container = mContainer;
			bool wordContinued = false;
			// Any geometry with drawPage above zero switches to row-based baking, where the bitmap
			// is baked per whole scroll row instead of by pixel offset.
			if ( result != null ) {
				foreach ( FlowDocumentHelper.DrawFormattedTextGeometryInfo r in result ) {
					if ( r.drawPage > 0 ) {
						wordContinued = true;
						break;
					}
				}
			}
			if ( checkRequestRendering() || result == null ) {
				dequeueRequestRendering();
				List<System.Windows.Documents.Block> blocks = FlowDocumentHelper.ParseXamlReaderFormats(textProp.serializedBlocks);
				// Safe padding is added on top of the element margin, so text stays inside the
				// safe area of the resolution.
				Thickness safePadding = BaseTextProperty.GetSafePadding(textProp.resolutionWidth, textProp.resolutionHeight);
				Thickness margin = TextSourceElement.Margin;
				margin.Left += safePadding.Left;
				margin.Top += safePadding.Top;
				margin.Right += safePadding.Right;
				margin.Bottom += safePadding.Bottom;
				result = FlowDocumentHelper.GetFormattedTextGeometrySet(blocks, Engine.CultureInfo, resolutionWidth, resolutionHeight, margin, textProp.isVertical);
				container = null;
				mRequestRendering = true;
				mPrevRenderingRect.X = 0;
				// The visible top is (offset - 1) * height; for example, offset 1.5 at height 1080
				// gives Y = 540. Negative offsets and a zero rate keep it at 0.
				if ( textProp.isStaffRollMode && !( mPrevScrollSpeedOffset < 0.0 ) && textProp.scrollSpeedRate != 0 ) {
					mPrevRenderingRect.Y = ( mPrevScrollSpeedOffset - 1.0 ) * textProp.height;
				}
				else {
					mPrevRenderingRect.Y = 0;
				}
				mPrevRenderingRect.Width = surfaceWidth;
				mPrevRenderingRect.Height = surfaceHeight;
				Debug.Assert(result != null);
			}
			// bounding
			mRenderingRect.X = 0;
			if ( textProp.isStaffRollMode && !( mPrevScrollSpeedOffset < 0.0 ) && textProp.scrollSpeedRate != 0 ) {
				mRenderingRect.Y = ( mPrevScrollSpeedOffset - 1.0 ) * textProp.height;
			}
			else {
				mRenderingRect.Y = 0;
			}
			mRenderingRect.Width = surfaceWidth;
			mRenderingRect.Height = textProp.height;
			if ( wordContinued ) {
				// Truncates the offset to a row; for example, 2.7 gives row 2, and the rects stay
				// at Y 0 because the row itself is passed to drawToBitmapSource.
				mBakedRow = (int)mPrevScrollSpeedOffset;
				mPrevRenderingRect.Y = 0;
				mPrevTextRect.Y = 0;
				mRenderingRect.Y = 0;
			}
			// Rebakes when the view scrolled past the baked area, when the mode changed, or when
			// the row changed; the new baked area starts at the view and is surfaceHeight tall.
			if ( !( mPrevRenderingRect.Contains(mRenderingRect) ) || wordContinued != mPrevWordContinued || ( wordContinued && mBakedRow != mPrevBakedRow ) ) {
				container = null;
				mRequestRendering = true;
				mPrevRenderingRect.X = 0;
				if ( textProp.isStaffRollMode && !( mPrevScrollSpeedOffset < 0.0 ) && textProp.scrollSpeedRate != 0 ) {
					mPrevRenderingRect.Y = ( mPrevScrollSpeedOffset - 1.0 ) * textProp.height;
				}
				else {
					mPrevRenderingRect.Y = 0;
				}
				mPrevRenderingRect.Width = surfaceWidth;
				mPrevRenderingRect.Height = surfaceHeight;
				if ( wordContinued ) {
					mPrevRenderingRect.Y = 0;
				}
			}
			if ( textProp.isStaffRollMode ) {
				// Staff roll shows every geometry item, while other modes reveal textDispCount
				// items.
				mPrevTextDispCount = result.Count;
			}
			else {
				mPrevTextDispCount = textProp.textDispCount;
			}
			int textDispCount = mPrevTextDispCount;
			if ( container == null || mPrevTextDispCount != mBakedTextDispCount || wordContinued && mBakedRow != mPrevBakedRow ) {
				container = drawToBitmapSource(result, textProp, textProp.dropShadowBitmapEffect, mPrevTextDispCount, mPrevRenderingRect, mBakedRow);
				mPrevTextRect = System.Windows.Rect.Empty;
			}
			// text dispay area vs virtual rendering area
			bool intersectsWithText = false;
			// Each glyph geometry is inflated by half its width on each side and by its full
			// height above and below, so text just entering or leaving the view still counts as
			// intersecting.
			foreach ( FlowDocumentHelper.DrawFormattedTextGeometryInfo p in result ) {
				Geometry g = p.geometry;
				if ( g.IsEmpty() ) {
					continue;
				}
				// Clears any transform so that Bounds is measured in layout coordinates.
				g.Transform = null;
				System.Windows.Rect gb = g.Bounds;
				System.Windows.Rect ig = System.Windows.Rect.Inflate(g.Bounds, gb.Width * 0.5, gb.Height);
				if ( mRenderingRect.IntersectsWith(ig) ) {
					intersectsWithText = true;
					break;
				}
			}
			// update texture if required
			if ( mDynamicTexture != null ) {
				// Uploads when text is near the view and a synchronous redraw moved the rect, when
				// the mode or row changed, when the bitmap was replaced, or when nothing has been
				// uploaded yet.
				if ( ( intersectsWithText || mPrevIntersectsWithText ) && ( redraw && mRenderingRect != mPrevTextRect ) || ( wordContinued != mPrevWordContinued || ( wordContinued && mBakedRow != mPrevBakedRow || container != mContainer || !mDirty ) ) ) {
					Int32Rect sourceRect = Int32Rect.Empty;
					if ( textProp.isStaffRollMode && redraw ) {
						if ( mDynamicTexture.Width != textProp.width || mDynamicTexture.Height != textProp.height ) {
							lockMember();
							try {
								DynamicTexture texture = new DynamicTexture(textProp.width, textProp.height, ColorFmt.ARGB32);
								mDynamicTexture.Dispose();
								mDynamicTexture = texture;
								mVertex.Dispose();
								mVertex = Drawing.CreateRectVertex(1, mDynamicTexture.Width, texture.Height, true);
							}
							finally {
								unlockMember();
							}
						}
						// Source slice is the offset of the view within the baked bitmap; for
						// example, view Y 540 against a baked Y of 0 copies rows 540 to 1619 at
						// height 1080.
						sourceRect.X = (int)( mRenderingRect.X - mPrevRenderingRect.X );
						sourceRect.Y = (int)( mRenderingRect.Y - mPrevRenderingRect.Y );
						sourceRect.Width = (int)( mRenderingRect.Width );
						sourceRect.Height = (int)( mRenderingRect.Height );
					}
					else {
						// The texture is recreated under the lock because OnDraw may be reading
						// mDynamicTexture and mVertex at the same time.
						if ( mDynamicTexture.Width != surfaceWidth || mDynamicTexture.Height != surfaceHeight ) {
							lockMember();
							try {
								DynamicTexture texture = new DynamicTexture(surfaceWidth, surfaceHeight, ColorFmt.ARGB32);
								mDynamicTexture.Dispose();
								mDynamicTexture = texture;
								mVertex.Dispose();
								mVertex = Drawing.CreateRectVertex(1, mDynamicTexture.Width, texture.Height, true);
							}
							finally {
								unlockMember();
							}
						}
					}
					// Bytes per row for ARGB32: 4 per pixel, so 1920 wide gives 7680.
					int scanline = mDynamicTexture.Width * 4;
					int bufferSize = mDynamicTexture.Height * scanline;
					sbyte* buffer = (sbyte*)Module1.gi((uint)bufferSize);
					IntPtr ptr = new IntPtr(buffer);
					try {
						// An Empty sourceRect makes CopyPixels copy the whole bitmap.
						container.CopyPixels(sourceRect, ptr, bufferSize, scanline);
						lockMember();
						try {
							DynamicTexture texture = mDynamicTexture;
							if ( texture != null ) {
								texture.Transfer(buffer, scanline, texture.Height);
								mDirty = true;
							}
						}
						finally {
							unlockMember();
						}
					}
					finally {
						if ( buffer != null ) {
							// The buffer is passed to Module1.gc even if the copy or transfer
							// throws.
							Module1.gc(buffer);
						}
					}
				}
			}
			// Commits the cache state that the next call compares against.
			mDrawFormattedTextGeometryInfoList = result;
			mContainer = container;
			mPrevTextRect = mRenderingRect;
			mPrevIntersectsWithText = intersectsWithText;
			mBakedTextDispCount = textDispCount;
			mPrevBakedRow = mBakedRow;
			mPrevWordContinued = wordContinued;
			mRequestRendering = false;
		}

		void startAsyncWork() {
			Debug.Assert(mAsyncWorkThread == null);
			mAsyncThreadKeepAlive = true;
			mAsyncThreadException = null;
			// Below-normal background thread, so it never keeps the process alive.
			mAsyncWorkThread = new Thread(threadBackgroundTextParse);
			mAsyncWorkThread.IsBackground = true;
			mAsyncWorkThread.Priority = ThreadPriority.BelowNormal;
			mAsyncWorkThread.Start(this);
		}

		/// <summary>
		/// Interrupt wakes the worker from Sleep or a wait, and Join makes sure it has stopped
		/// before shared fields are reset.
		/// </summary>
		void stopAsyncWork() {
			Thread thread = mAsyncWorkThread;
			if ( thread != null ) {
				mAsyncThreadKeepAlive = false;
				thread.Interrupt();
				mAsyncWorkThread.Join();
				mAsyncWorkThread = null;
				mAsyncSchd = null;
				mAsyncThreadException = null;
			}
		}

		/// <summary>
		/// Loops until mAsyncThreadKeepAlive is cleared. Each pass evaluates the latest schedule
		/// under the lock, then bakes outside it, since drawTextToDynamicTexture takes the lock
		/// only around texture swaps. An idle pass sleeps 16 ms. Failures other than interruption
		/// are stored for onPreDraw to rethrow.
		/// </summary>
		static void threadBackgroundTextParse(Object state) {
			SourceText source = state as SourceText;
			if ( source != null ) {
				try {
					while ( source.mAsyncThreadKeepAlive ) {
						bool redraw = false;
						// draw self
						source.lockMember();
						try {
							DrawSchedule schd = source.mAsyncSchd;
							if ( schd != null ) {
								redraw = source.updatePropertyParameter(schd);
							}
						}
						finally {
							source.unlockMember();
						}
						try {
							if ( redraw ) {
								source.drawTextToDynamicTexture(false);
							}
						}
						catch ( ThreadInterruptedException ) {
							throw;
						}
						catch ( Exception ex ) {
							Debug.Assert(false);
							source.lockMember();
							try {
								source.mAsyncThreadException = ex;
							}
							finally {
								source.unlockMember();
							}
						}
						if ( !redraw ) {
							Thread.Sleep(16);
						}
					}
				}
				catch ( ThreadInterruptedException ) {
					// nop
				}
				finally {
					// Queues a shutdown and then runs the dispatcher so that it processes it,
					// shutting down the dispatcher tied to this thread.
					System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
					System.Windows.Threading.Dispatcher.Run();
				}
			}
		}

		/// <summary>
		/// Returns true when a bake is needed: nothing has been uploaded yet, the display count
		/// changed, the staff-roll offset moved, or rendering was requested. A missing or
		/// restricted property returns false and leaves mBaseTextProperty unchanged.
		/// </summary>
		bool updatePropertyParameter(DrawSchedule nextSchedule) {
			Debug.Assert(InstanceResourceState == ResourceState.Ready);
			bool redraw = !mDirty;
			BaseTextProperty textProperty = getProperty(nextSchedule.renderTime);
			if ( textProperty == null ) {
				return false;
			}
			if ( textProperty.restrictRendering ) {
				return false;
			}
			BaseTextProperty prevTextProperty = mBaseTextProperty;
			if ( prevTextProperty == null || prevTextProperty.textDispCount != textProperty.textDispCount ) {
				redraw = true;
			}
			mBaseTextProperty = textProperty;
			double scrollSpeedOffset = mPrevScrollSpeedOffset;
			if ( textProperty.isStaffRollMode ) {
				// Offset is elapsed time divided by 1e10 and scaled by the rate, then clamped at
				// 0; for example, 5e9 elapsed at rate 2 gives 1.0.
				scrollSpeedOffset  = ( ( nextSchedule.renderTime - InPoint - StartTime ) / 1e10 );
				scrollSpeedOffset = ( mBaseTextProperty.scrollSpeedRate * scrollSpeedOffset );
				if ( scrollSpeedOffset < 0.0 ) {
					scrollSpeedOffset = 0.0;
				}
			}
			bool scrolled = ( mPrevScrollSpeedOffset != scrollSpeedOffset );
			mPrevScrollSpeedOffset = scrollSpeedOffset;
			if ( !( redraw || scrolled || checkRequestRendering() ) ) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Builds a 2D transform centred on half the given size, with unit scale and no rotation,
		/// placed at the given offset.
		/// </summary>
		Matrix44 getLocalWorldMatrix(float width, float height, float offsetX, float offsetY) {
			Vector2 startPoint = new Vector2(width * 0.5f, height * 0.5f);
			Vector2 scale = new Vector2(1, 1);
			Vector2 origin = new Vector2(offsetX, offsetY);
			Matrix44 m = new Matrix44();
			m.SetTransform2D(startPoint, scale, 0, origin);
			return m;
		}

		class AsyncResourceCreateInfo {
			public int Width;
			public int Height;
			public Vertex Vertex;
			public DynamicTexture DynamicTexture;
			public Exception RaiseException;
			public bool Success;			//!< succeeded
			public bool IsProcess;			//!< now process async
			public bool Cancel;				//!< please cancel
		}

		class DrawFormattedTextGeometryInfo {
			public System.Windows.Media.Brush foreground;
			public System.Windows.Media.Pen border;
			public System.Windows.Media.Geometry geometry;

			public DrawFormattedTextGeometryInfo(System.Windows.Media.Brush foreground, System.Windows.Media.Pen border, System.Windows.Media.Geometry geometry) {
				this.foreground = foreground;
				this.border = border;
				this.geometry = geometry;
			}
		}

		public SourceText() {
			bool success = false;
			try {
				Info.Name = "SourceText";
				Info.Auth = "DravoNia inc.";
				Info.DetailInfo = "picture source created by SourceText";
				Info.CharCode = "DravoNia.SourceText";
				Info.MajorVersion = 1u;
				Info.MinorVersion = 0u;
				Info.BuildVersion = 0u;
				success = true;
			}
			finally {
				if ( !success ) {
					base.Dispose(true);
				}
			}
		}

		void finalRelease() {
			OnClearInstanceResource();
		}

		void cleanupResource() {
		}

		/// <summary>
		/// Copies under the lock while a worker may be mutating state, then nulls every
		/// per-instance resource so the copy shares no textures, threads or lock with this object;
		/// the copy gets its own lock in OnCreateInstanceResource.
		/// </summary>
		public sealed override object deepCopy() {
			SourceText o = null;
			if ( mAsyncWorkThread != null ) {
				lockMember();
				try {
					o = base.deepCopy() as SourceText;
					if ( o == null ) {
						return null;
					}
				}
				finally {
					unlockMember();
				}
			}
			else {
				o = base.deepCopy() as SourceText;
				if ( o == null ) {
					return null;
				}
			}
			o.mLock = null;
			o.mAsyncResourceCreateInfo = null;
			o.mVertex = null;
			o.mDynamicTexture = null;
			o.mBaseTextProperty = null;
			o.mDrawFormattedTextGeometryInfoList = null;
			o.mContainer = null;
			o.mAsyncThreadException = null;
			o.mAsyncWorkThread = null;
			o.mAsyncSchd = null;
			return o;
		}

		public sealed override void initMediaInfo() {
			// A zero duration is set to a default of 10000000000, and the in and out points are
			// set to cover it.
			if ( Duration == 0 ) {
				Duration = 10000000000L;
				setInPoint(0);
				setOutPoint(Duration);
			}
		}

		public sealed override PluginResource CreatePluginResource() {
			return null;
		}

		public sealed override void SetPluginResource(PluginResource res) {
		}

		public sealed override void OnDraw(TargetTexture output, DrawSchedule info) {
			Debug.Assert(InstanceResourceState == ResourceState.Ready);
			// Skipped while a rebuild is in progress, so a half-updated texture or vertex is never
			// drawn.
			if ( !( mRequestRendering ) ) {
				lockMember();
				try {
					DrawArg arg = new DrawArg();
					arg.Vertex = mVertex;
					arg.RenderingTarget = output;
					arg.Texture0 = mDynamicTexture;
					// The worker uploads the whole taller bitmap, so here it is shifted up by the
					// view's offset inside it.
					if ( mBaseTextProperty.isStaffRollMode && mAsyncWorkThread != null ) {
						double offsetY = mRenderingRect.Y - mPrevRenderingRect.Y;
						arg.LocalWorldMatrix = getLocalWorldMatrix(output.Width, output.Height, 0, (float)( offsetY - output.Height ));
					}
					Drawing.Draw(arg);
				}
				finally {
					unlockMember();
				}
			}
		}

		/// <summary>
		/// Starts asynchronous texture creation and resets every cache field to values that force a
		/// full parse and bake. The int.MinValue sentinels never match a real count or row. Strict
		/// mode gets no worker, so onPreDraw bakes synchronously.
		/// </summary>
		public sealed override void OnCreateInstanceResource(DrawSchedule schd, AudioSetting setting) {
			mLock = new object();
			mBaseTextProperty = getProperty(schd.renderTime);
			AsyncResourceCreateInfo info = new AsyncResourceCreateInfo();
			mAsyncResourceCreateInfo = info;
			info.Width = mBaseTextProperty.width;
			info.Height = mBaseTextProperty.height;
			BaseTextProperty props = mBaseTextProperty;
			if ( props.isStaffRollMode ) {
				info.Height = (int)( myStaffRollBakeFactor * props.height );
			}
			info.RaiseException = null;
			info.Success = false;
			info.IsProcess = true;
			info.Cancel = false;
			ThreadPool.QueueUserWorkItem(threadCreateResource, info);
			InstanceResourceState = ResourceState.Creating;
			mDirty = false;
			mRequestRendering = false;
			mAsyncWorkThread = null;
			mAsyncSchd = null;
			mDrawFormattedTextGeometryInfoList = null;
			mPrevTextRect = System.Windows.Rect.Empty;
			mPrevIntersectsWithText = false;
			mPrevTextDispCount = 0;
			mBakedTextDispCount = int.MinValue;
			mBakedRow = 0;
			mPrevBakedRow = int.MinValue;
			mPrevWordContinued = false;
			mContainer = null;
			if ( !( schd.isStrictMode ) ) {
				startAsyncWork();
			}
		}

		public sealed override void OnClearInstanceResource() {
			clearInstanceResource();
			mAsyncResourceCreateInfo = null;
			mBaseTextProperty = null;
			if ( mDrawFormattedTextGeometryInfoList != null ) {
				mDrawFormattedTextGeometryInfoList.Clear();
			}
			mDrawFormattedTextGeometryInfoList = null;
			mContainer = null;
			mLock = null;
		}

		/// <summary>
		/// True only after pixels have been transferred into the texture at least once.
		/// </summary>
		public sealed override bool isReadyToDraw(DrawSchedule schd) {
			Debug.Assert(InstanceResourceState == ResourceState.Ready);
			return mDirty;
		}

		/// <summary>
		/// While creation is running, it reports not ready only at play time or on a start trigger.
		/// Once creation finishes, it adopts the resources or clears them and rethrows the creation
		/// error.
		/// </summary>
		public sealed override bool isResourceReady(DrawSchedule schd) {
			if ( InstanceResourceState == ResourceState.Creating ) {
				Debug.Assert(mAsyncResourceCreateInfo != null);
				AsyncResourceCreateInfo info = mAsyncResourceCreateInfo;
				if ( info.IsProcess ) {
					if ( isPlayTime(schd) || schd.isStartTrigger ) {
						return false;
					}
				}
				else {
					if ( info.Success ) {
						mVertex = info.Vertex;
						mDynamicTexture = info.DynamicTexture;
						InstanceResourceState = ResourceState.Ready;
						mAsyncResourceCreateInfo = null;
					}
					else {
						clearInstanceResource();
						AsyncResourceCreateInfo obj = mAsyncResourceCreateInfo;
						if ( obj.RaiseException != null ) {
							throw obj.RaiseException;
						}
						else {
							throw new CouldNotPlayException("source text create resource failed.");
						}
					}
				}
			}
			return base.isResourceReady(schd);
		}

		public sealed override void onPreDraw(DrawSchedule next_schedule) {
			// Without a worker, baking happens here on the caller's thread with redraw enabled.
			if ( mAsyncWorkThread == null ) {
				if ( updatePropertyParameter(next_schedule) ) {
					drawTextToDynamicTexture(true);
				}
			}
			else {
				lockMember();
				try {
					Exception exception = mAsyncThreadException;
					// Rethrows a failure the worker stored, on the caller's thread.
					if ( exception != null ) {
						throw exception;
					}
					mAsyncSchd = next_schedule;
				}
				finally {
					unlockMember();
				}
			}
		}

		public sealed override void saveOptionalData(Dictionary<string, string> table) {
			// nop
		}

		public sealed override void setOptionalData(Dictionary<string, string> table) {
			// nop
		}

		protected sealed override void Dispose(bool disposing) {
			if ( disposing ) {
				try {
				}
				finally {
					base.Dispose(true);
				}
			}
			else {
				// The finalizer path releases instance resources before the base class runs.
				try {
					finalRelease();
				}
				finally {
					base.Dispose(false);
				}
			}
		}
	}
}
