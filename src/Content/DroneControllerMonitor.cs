/*
 * Replaces a controller's screen with a live drone-menu display rendered off-world. Start measures
 * the screen mesh from its UVs and world positions. It places a copy with rescaled UVs just in
 * front of the screen and builds a hidden camera, exposure volume and UI canvas that render into a
 * RenderTexture. A cloned material puts that texture on the copy. Each LateUpdate decides
 * visibility, hides the original screen parts while shown, refreshes the menu text on a timer and
 * animates static, scanlines and flicker. OnDestroy tears the rig and texture down.
 */
using System;
using System.Collections.Generic;
using CG.Ship.Modules;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace VoidDrones.Content
{
    internal class DroneControllerMonitor : MonoBehaviour
	{
		private void Start()
		{
			// bay may be null; LateUpdate checks it before every use.
			this.bay = base.GetComponent<DroneBayModule>();
			// Any exception from Build is logged and leaves built false, so LateUpdate skips this
			// controller for the rest of its life.
			try
			{
				this.built = this.Build();
			}
			catch (Exception ex)
			{
				Plugin.Log.LogError("Controller monitor not available: " + ex);
			}
		}

        private void OnDestroy()
        {
            // Cameras are detached from the texture before the rig goes. The rig is
            // DontDestroyOnLoad, so without this it would outlive the controller.
            if (this.rig != null)
            {
                foreach (Camera camera in this.rig.GetComponentsInChildren<Camera>(true))
                {
                    camera.targetTexture = null;
                }
                UnityEngine.Object.Destroy(this.rig);
            }
            if (this.texture != null)
            {
                this.texture.Release();
                UnityEngine.Object.Destroy(this.texture);
            }
        }

		private void LateUpdate()
		{
			if (!this.built || this.display == null)
			{
				return;
			}
			// Visible only when the setting is on, the bay's weapon is powered, a variant is
			// selected, the local player is not seated here and a camera is within range.
			bool visible = Plugin.ControllerMonitor.Value && this.bay != null && this.bay.Weapon != null && this.bay.Weapon.IsPowered && this.bay.Variant != null && !this.bay.SeatedLocally && this.Near();
			// SetShown runs only on a change, so activation and renderer toggling happen once per
			// transition.
			if (visible != this.shown)
			{
				this.SetShown(visible);
			}
			if (!visible)
			{
				return;
			}
			// Re-forced every visible frame, not only in SetShown, so an original whose
			// forceRenderingOff was cleared after the transition is hidden again.
			foreach (Renderer renderer in this.originals)
			{
				if (renderer != null && !renderer.forceRenderingOff)
				{
					renderer.forceRenderingOff = true;
				}
			}
			ControllerVariant variant = this.bay.Variant;
			// The preview is shown only when the menu preview setting is on. A null texture from
			// Request disables the RawImage instead of drawing blank.
			this.preview.texture = (Plugin.MenuPreview.Value ? DroneMenuPreview.Request(variant.Type.Type) : null);
			this.preview.enabled = (this.preview.texture != null);
			// Text is rebuilt at most every 0.25 s of unscaled time, so it still updates while
			// time is scaled. An update at 10.10 s schedules the next one for 10.35 s.
			if (Time.unscaledTime >= this.nextTextUpdate)
			{
				this.nextTextUpdate = Time.unscaledTime + 0.25f;
				if (DroneWeaponMenu.Font == null)
				{
					// The font is loaded lazily through Style and assigned only when it differs.
					DroneWeaponMenu.Style();
				}
				if (DroneWeaponMenu.Font != null && this.text.font != DroneWeaponMenu.Font)
				{
					this.text.font = DroneWeaponMenu.Font;
				}
				// A deployed drone is looked up by this bay weapon's Photon view ID and adds a
				// cyan header line above the menu.
				bool deployed = DroneController.ByBay.ContainsKey(this.bay.Weapon.photonView.ViewID);
				this.text.text = (deployed ? "<size=80%><color=#4DE6FF><b>DRONE DEPLOYED</b></color></size>\n" : "") + DroneWeaponMenu.MenuText(this.bay, DroneWeaponSwap.Options(variant), false, -1);
			}
			this.Animate();
		}

		private void SetShown(bool show)
		{
			// The display, the rig and the originals switch together: the originals are hidden
			// exactly while the display is active, and an inactive rig stops its camera rendering.
			this.shown = show;
			this.display.SetActive(show);
			this.rig.SetActive(show);
			foreach (Renderer renderer in this.originals)
			{
				if (renderer != null)
				{
					renderer.forceRenderingOff = show;
				}
			}
			// The camera distance is logged only on the first show of each component.
			if (show && !this.loggedShown)
			{
				this.loggedShown = true;
				Camera camera = DroneControllerMonitor.ViewCamera();
				Plugin.Log.LogInfo("Controller monitor shown on " + base.name + ", camera " + ((camera != null) ? Vector3.Distance(camera.transform.position, this.display.transform.position).ToString("F1") + " m away" : "none"));
			}
		}

		private static Camera ViewCamera()
		{
			// Camera.main is preferred. Otherwise the first enabled camera that draws to the
			// screen is used, which skips render-texture cameras such as this monitor's own.
			if (Camera.main != null)
			{
				return Camera.main;
			}
			foreach (Camera camera in Camera.allCameras)
			{
				if (camera.enabled && camera.targetTexture == null)
				{
					return camera;
				}
			}
			return null;
		}

		private bool Near()
		{
			// With no camera the monitor counts as far away and stays hidden.
			Camera camera = DroneControllerMonitor.ViewCamera();
			if (camera == null)
			{
				return false;
			}
			float range = Plugin.ControllerMonitorRange.Value;
			// Squared distances are compared to avoid a square root: with a range of 3, anything
			// under 9 sqr units is near.
			return (camera.transform.position - this.display.transform.position).sqrMagnitude < range * range;
		}

		private void Animate()
		{
			// A static strength of 0 disables the noise and removes flicker; values are clamped to
			// 0..1.
			float strength = Mathf.Clamp01(Plugin.MenuStatic.Value);
			this.noise.enabled = (strength > 0f);
			this.noise.color = new Color(1f, 1f, 1f, strength * UnityEngine.Random.Range(0.75f, 1.25f));
			// A random UV offset with 2 x 1.5 tiling makes the noise pattern jump every frame.
			this.noise.uvRect = new Rect(UnityEngine.Random.value, UnityEngine.Random.value, 2f, 1.5f);
			// Scanlines scroll 0.6 texture heights per second and repeat 160 times down the
			// screen.
			this.scanlines.uvRect = new Rect(0f, Mathf.Repeat(Time.unscaledTime * 0.6f, 1f), 1f, 160f);
			// At strength 1 the factor is 1 + (r - 0.5) * 0.48, so the background brightness
			// varies between 0.76 and 1.24 of the screen colour.
			float flicker = 1f + (UnityEngine.Random.value - 0.5f) * 0.12f * strength * 4f;
			Color screenColour = DroneWeaponMenu.ScreenColour;
			this.background.color = new Color(screenColour.r * flicker, screenColour.g * flicker, screenColour.b * flicker, 1f);
		}

		private bool Build()
		{
			MeshFilter meshFilter = this.FindScreen();
			Mesh mesh = (meshFilter != null) ? meshFilter.sharedMesh : null;
			MeshRenderer meshRenderer = (meshFilter != null) ? meshFilter.GetComponent<MeshRenderer>() : null;
			// Build returns false, leaving the monitor off, when the screen, its renderer or its
			// material is missing.
			if (mesh == null || meshRenderer == null || meshRenderer.sharedMaterial == null)
			{
				Plugin.Log.LogWarning("Controller monitor: no Screen_On mesh found on the controller");
				return false;
			}
			// For an unreadable mesh the UV range is taken as 0..1, no triangles are used, and the
			// physical size comes from bounds.
			bool isReadable = mesh.isReadable;
			Vector2[] uvs = isReadable ? mesh.uv : new Vector2[]
			{
				Vector2.zero,
				Vector2.one
			};
			Vector3[] vertices = isReadable ? mesh.vertices : new Vector3[2];
			int[] triangles = isReadable ? mesh.triangles : new int[0];
            // Readable UVs must be present, non-empty and one per vertex.
            if (isReadable && (uvs == null || uvs.Length != vertices.Length || uvs.Length == 0))
			{
				Plugin.Log.LogWarning("Controller monitor: screen mesh " + mesh.name + " has no UVs");
				return false;
			}
            Vector2 uvMin = uvs[0];
            Vector2 uvMax = uvs[0];
			foreach (Vector2 uv in uvs)
			{
				uvMin = Vector2.Min(uvMin, uv);
				uvMax = Vector2.Max(uvMax, uv);
			}
			// The span is clamped to 0.0001 per axis so a degenerate UV axis cannot divide by
			// zero.
			Vector2 uvSpan = Vector2.Max(uvMax - uvMin, new Vector2(0.0001f, 0.0001f));
			Vector2[] fittedUvs = new Vector2[uvs.Length];
			for (int i = 0; i < uvs.Length; i++)
			{
				// Remaps the screen's UV region onto 0..1 so the menu texture fills it. A U range
				// of 0.2..0.6 maps U 0.4 to (0.4 - 0.2) / 0.4 = 0.5.
				Vector2 fitted = new Vector2((uvs[i].x - uvMin.x) / uvSpan.x, (uvs[i].y - uvMin.y) / uvSpan.y);
				if (Plugin.ControllerMonitorFlipX.Value)
				{
					fitted.x = 1f - fitted.x;
				}
				if (Plugin.ControllerMonitorFlipY.Value)
				{
					fitted.y = 1f - fitted.y;
				}
				fittedUvs[i] = fitted;
			}
			// World metres per UV unit times the UV span gives the physical size: 0.8 m per U over
			// a span of 0.4 is 0.32 m wide.
			Vector2 metresPerUv = isReadable ? DroneControllerMonitor.MetresPerUv(meshFilter.transform, vertices, uvs, triangles) : DroneControllerMonitor.BoundsSize(meshFilter.transform, mesh.bounds);
			float width = metresPerUv.x * uvSpan.x;
			float height = metresPerUv.y * uvSpan.y;
			// Height over width, with 0.625 used when either side is under 1 cm, then clamped to
			// 0.2..3. It sets both the texture and the canvas proportions.
			float aspect = (width > 0.01f && height > 0.01f) ? (height / width) : 0.625f;
			aspect = Mathf.Clamp(aspect, 0.2f, 3f);
			Mesh displayMesh = mesh;
			if (isReadable)
			{
				// A readable mesh is cloned so the fitted UVs leave the shared original untouched.
				// An unreadable one is reused with its own UVs.
				displayMesh = UnityEngine.Object.Instantiate<Mesh>(mesh);
				displayMesh.name = mesh.name + "_VoidDronesMonitor";
				displayMesh.uv = fittedUvs;
			}
			Transform parent = meshFilter.transform.parent;
			// Climbs past ancestors whose name contains "Screen", stopping at this controller, and
			// falls back to the controller when it runs out of parents.
			while (parent != null && parent != base.transform && parent.name.IndexOf("Screen", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				parent = parent.parent;
			}
			if (parent == null)
			{
				parent = base.transform;
			}
			Vector3 normal = this.ScreenNormal(meshFilter, vertices, triangles, isReadable);
			this.display = new GameObject("VoidDrones_ControllerMonitor")
			{
				layer = meshFilter.gameObject.layer
			};
			this.display.transform.SetParent(parent, false);
			// Offset 1 mm along the viewer-facing normal so the copy sits just in front of the
			// original rather than z-fighting with it.
			this.display.transform.SetPositionAndRotation(meshFilter.transform.position + normal * 0.001f, meshFilter.transform.rotation);
			Vector3 parentScale = parent.lossyScale;
			Vector3 screenScale = meshFilter.transform.lossyScale;
			// Local scale is the screen's world scale over the parent's world scale, so the copy
			// matches the screen's world size. NonZero guards the division.
			this.display.transform.localScale = new Vector3(screenScale.x / DroneControllerMonitor.NonZero(parentScale.x), screenScale.y / DroneControllerMonitor.NonZero(parentScale.y), screenScale.z / DroneControllerMonitor.NonZero(parentScale.z));
			this.display.AddComponent<MeshFilter>().sharedMesh = displayMesh;
			MeshRenderer displayRenderer = this.display.AddComponent<MeshRenderer>();
			displayRenderer.shadowCastingMode = ShadowCastingMode.Off;
			this.originals.Add(meshRenderer);
			Bounds screenBounds = meshRenderer.bounds;
			// Parts within 2 cm of the screen's bounds are checked as possible extra screen layers
			// to hide.
			screenBounds.Expand(0.02f);
            List<string> replacedNames = new List<string>
			{
				meshRenderer.name
			};
			foreach (Renderer renderer in base.GetComponentsInChildren<Renderer>(true))
			{
				if (!(renderer == meshRenderer) && !(renderer == displayRenderer) && renderer is MeshRenderer && renderer.bounds.Intersects(screenBounds))
				{
					Bounds partBounds = renderer.bounds;
					// Thickness is the part's bounds extent along the normal, and planeDistance
					// its centre's offset from the screen along the normal. With normal (0,0,1), a
					// part 1 cm deep centred 2 cm in front qualifies.
					float thickness = Mathf.Abs(normal.x) * partBounds.size.x + Mathf.Abs(normal.y) * partBounds.size.y + Mathf.Abs(normal.z) * partBounds.size.z;
					float planeDistance = Mathf.Abs(Vector3.Dot(partBounds.center - screenBounds.center, normal));
					if (renderer.name.IndexOf("Screen_Active", StringComparison.OrdinalIgnoreCase) >= 0 || (thickness < 0.03f && planeDistance < 0.04f))
					{
						this.originals.Add(renderer);
						replacedNames.Add(renderer.name);
					}
				}
			}
            int textureWidth = 1024;
            // The width is fixed at 1024, so an aspect of 0.625 gives a 1024 x 640 texture with a
            // 24-bit depth buffer.
            int textureHeight = Mathf.RoundToInt(textureWidth * aspect);
			this.texture = new RenderTexture(textureWidth, textureHeight, 24, RenderTextureFormat.ARGB32)
			{
				name = "VoidDrones_ControllerMonitor"
			};
			this.texture.Create();
			Material sharedMaterial = meshRenderer.sharedMaterial;
			string slots;
			displayRenderer.sharedMaterial = DroneControllerMonitor.OnScreen(sharedMaterial, this.texture, out slots);
			this.BuildRig(aspect);
			// Both start inactive; the first visible LateUpdate activates them through SetShown.
			this.display.SetActive(false);
			this.rig.SetActive(false);
			Plugin.Log.LogInfo(string.Format("Controller monitor on {0}{1}: {2:F2} x {3:F2} m, texture {4}x{5}, ", new object[]
			{
				meshFilter.name,
				isReadable ? "" : " (mesh not readable: own UVs)",
				width,
				height,
				textureWidth,
				textureHeight
			}) + string.Format("UVs {0:F2}-{1:F2}, material {2} [{3}; {4}], ", new object[]
			{
				uvMin,
				uvMax,
				sharedMaterial.name,
				sharedMaterial.shader.name,
				slots
			}) + string.Format("{0} screen parts replaced ({1}), under {2}", this.originals.Count, string.Join(", ", replacedNames), parent.name));
			return true;
		}

		private static float NonZero(float value)
		{
			// Magnitudes under 0.0001 become a positive 0.0001, so a tiny negative scale also
			// loses its sign.
			if (Mathf.Abs(value) >= 0.0001f)
			{
				return value;
			}
			return 0.0001f;
		}

		private Vector3 ScreenNormal(MeshFilter screen, Vector3[] vertices, int[] triangles, bool readable)
		{
			// The world-space cross product of the first triangle with non-negligible area is
			// used; 1E-10 is the squared-length cutoff.
			Vector3 normal = Vector3.zero;
			if (readable)
			{
				for (int i = 0; i + 2 < triangles.Length; i += 3)
				{
					Vector3 a = screen.transform.TransformPoint(vertices[triangles[i]]);
					Vector3 b = screen.transform.TransformPoint(vertices[triangles[i + 1]]);
					Vector3 c = screen.transform.TransformPoint(vertices[triangles[i + 2]]);
					normal = Vector3.Cross(b - a, c - a);
					if (normal.sqrMagnitude >= 1E-10f)
					{
						break;
					}
				}
			}
			if (normal.sqrMagnitude < 1E-10f)
			{
				// Without a usable triangle, the mesh's thinnest bounds axis is taken as the
				// normal, with ties going to x, then y.
				Vector3 size = screen.sharedMesh.bounds.size;
				int thinnestAxis;
				if (size.x <= size.y && size.x <= size.z)
				{
					thinnestAxis = 0;
				}
				else if (size.y <= size.z)
				{
					thinnestAxis = 1;
				}
				else
				{
					thinnestAxis = 2;
				}
				normal = screen.transform.TransformDirection((thinnestAxis == 0) ? Vector3.right : ((thinnestAxis == 1) ? Vector3.up : Vector3.forward));
			}
			normal.Normalize();
			Transform seat = null;
			foreach (Transform child in base.GetComponentsInChildren<Transform>(true))
			{
				if (child.name == "SeatedPoint")
				{
					seat = child;
					break;
				}
			}
			// The viewer is assumed 1.2 m above the SeatedPoint child, or one unit behind the
			// controller's forward from the screen. The normal is flipped if it points away from
			// that point.
			Vector3 viewPoint = (seat != null) ? (seat.position + seat.up * 1.2f) : (screen.transform.position - base.transform.forward);
			if (!(Vector3.Dot(viewPoint - screen.transform.position, normal) >= 0f))
			{
				return -normal;
			}
			return normal;
		}

		private static Vector2 BoundsSize(Transform transform, Bounds bounds)
		{
			// The thinnest world axis is treated as depth and dropped; the other two are returned
			// as width and height, so a thin x gives (z, y).
			Vector3 size = Vector3.Scale(bounds.size, transform.lossyScale);
			size = new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
			if (size.x <= size.y && size.x <= size.z)
			{
				return new Vector2(size.z, size.y);
			}
			if (size.y <= size.z)
			{
				return new Vector2(size.x, size.z);
			}
			return new Vector2(size.x, size.y);
		}

		private static Vector2 MetresPerUv(Transform transform, Vector3[] vertices, Vector2[] uvs, int[] triangles)
		{
			// Solves each triangle's position-to-UV mapping. perU is the world change per unit of
			// U, and its length is metres per U.
			for (int i = 0; i + 2 < triangles.Length; i += 3)
			{
				Vector3 a = transform.TransformPoint(vertices[triangles[i]]);
				Vector3 edge1 = transform.TransformPoint(vertices[triangles[i + 1]]) - a;
				Vector3 edge2 = transform.TransformPoint(vertices[triangles[i + 2]]) - a;
				Vector2 uvEdge1 = uvs[triangles[i + 1]] - uvs[triangles[i]];
				Vector2 uvEdge2 = uvs[triangles[i + 2]] - uvs[triangles[i]];
				float determinant = uvEdge1.x * uvEdge2.y - uvEdge1.y * uvEdge2.x;
				// Triangles with almost no UV area are skipped. If every triangle is skipped, zero
				// comes back and Build falls back to the 0.625 aspect.
				if (Mathf.Abs(determinant) >= 1E-08f)
				{
					// With edge1 (0.5,0,0) over UV (1,0) and edge2 (0,0.3,0) over UV (0,1), the
					// determinant is 1, giving 0.5 m per U and 0.3 m per V.
					Vector3 perU = (edge1 * uvEdge2.y - edge2 * uvEdge1.y) / determinant;
					Vector3 perV = (edge2 * uvEdge1.x - edge1 * uvEdge2.x) / determinant;
					return new Vector2(perU.magnitude, perV.magnitude);
				}
			}
            return Vector2.zero;
        }

        private static Material OnScreen(Material original, Texture menu, out string slots)
        {
            Material material = new Material(original)
            {
                name = original.name + "_VoidDronesMonitor"
            };
            List<string> replaced = new List<string>();
            Texture mainTexture = original.mainTexture;
            foreach (string property in original.GetTexturePropertyNames())
            {
                Texture texture = original.GetTexture(property);
                // A slot is replaced only if it already holds a texture and either holds the main
                // texture or has Base, Main, Emissive or Unlit in its name. Its tiling and offset
                // are reset so the fitted UVs map straight across.
                bool namedSlot = property.IndexOf("Base", StringComparison.OrdinalIgnoreCase) >= 0 || property.IndexOf("Main", StringComparison.OrdinalIgnoreCase) >= 0 || property.IndexOf("Emissive", StringComparison.OrdinalIgnoreCase) >= 0 || property.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0;
                if (texture != null && (texture == mainTexture || namedSlot))
                {
                    material.SetTexture(property, menu);
                    material.SetTextureScale(property, Vector2.one);
                    material.SetTextureOffset(property, Vector2.zero);
                    replaced.Add(property);
                }
            }
            string[] tilingProperties = new string[]
            {
                "_UnlitColorMap_ST",
                "_EmissiveColorMap_ST",
                "_MainTex_ST",
                "_BaseColorMap_ST"
            };
            // Common tiling vectors are forced to identity where the shader has them.
            foreach (string tilingProperty in tilingProperties)
            {
                if (material.HasProperty(tilingProperty))
                {
                    material.SetVector(tilingProperty, new Vector4(1f, 1f, 0f, 0f));
                }
            }
            // The replaced slot names are only used in Build's log line.
            slots = ((replaced.Count > 0) ? string.Join(", ", replaced) : "no texture slots");
            return material;
        }

		private void BuildRig(float aspect)
		{
			float canvasHeight = DroneControllerMonitor.CanvasWidth * aspect;
			// Each rig gets a growing index, placed 30000 m below the origin and 100 m apart in x,
			// so several rigs stay clear of each other and of the scene.
			this.rig = new GameObject(string.Format("VoidDrones_ControllerMonitorRig_{0}", DroneControllerMonitor.rigCount))
			{
				layer = DroneControllerMonitor.Layer
			};
			UnityEngine.Object.DontDestroyOnLoad(this.rig);
			this.rig.transform.position = DroneControllerMonitor.RigOrigin + Vector3.right * (100f * DroneControllerMonitor.rigCount++);
			GameObject cameraObject = new GameObject("Camera")
			{
				layer = DroneControllerMonitor.Layer
			};
			cameraObject.transform.SetParent(this.rig.transform, false);
			Camera camera = cameraObject.AddComponent<Camera>();
			camera.targetTexture = this.texture;
			// int.MinValue is bit 31 alone, so the camera and its volume mask see only layer 31;
			// the far plane is 5 m.
			camera.cullingMask = int.MinValue;
			camera.clearFlags = CameraClearFlags.SolidColor;
			camera.backgroundColor = DroneWeaponMenu.ScreenColour;
			camera.nearClipPlane = 0.05f;
			camera.farClipPlane = 5f;
			HDAdditionalCameraData hdCamera = cameraObject.AddComponent<HDAdditionalCameraData>();
			hdCamera.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
			hdCamera.backgroundColorHDR = DroneWeaponMenu.ScreenColour;
			hdCamera.volumeLayerMask = int.MinValue;
			GameObject volumeObject = new GameObject("Volume")
			{
				layer = DroneControllerMonitor.Layer
			};
			volumeObject.transform.SetParent(this.rig.transform, false);
			BoxCollider boxCollider = volumeObject.AddComponent<BoxCollider>();
			boxCollider.isTrigger = true;
			// A local volume in a 50 m trigger box at priority 1000 locks exposure at a fixed 0,
			// so the menu colours do not follow the scene's exposure.
			boxCollider.size = Vector3.one * 50f;
			Volume volume = volumeObject.AddComponent<Volume>();
			volume.isGlobal = false;
			volume.priority = 1000f;
			volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
			Exposure exposure = volume.profile.Add<Exposure>(true);
			exposure.mode.Override(ExposureMode.Fixed);
			exposure.fixedExposure.Override(0f);
			GameObject canvasObject = new GameObject("Canvas", new Type[]
			{
				typeof(RectTransform)
			})
			{
				layer = DroneControllerMonitor.Layer
			};
			canvasObject.transform.SetParent(this.rig.transform, false);
			Canvas canvas = canvasObject.AddComponent<Canvas>();
			// A camera-space canvas 1 unit in front, scaled to match width against a reference of
			// 820 by 820 times aspect.
			canvas.renderMode = RenderMode.ScreenSpaceCamera;
			canvas.worldCamera = camera;
			canvas.planeDistance = 1f;
			CanvasScaler canvasScaler = canvasObject.AddComponent<CanvasScaler>();
			canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			canvasScaler.referenceResolution = new Vector2(DroneControllerMonitor.CanvasWidth, canvasHeight);
			canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
			canvasScaler.matchWidthOrHeight = 0f;
			RectTransform canvasRect = (RectTransform)canvasObject.transform;
			this.background = DroneControllerMonitor.NewImage<Image>("Screen", canvasRect);
			DroneControllerMonitor.Stretch(this.background.rectTransform);
			this.background.color = DroneWeaponMenu.ScreenColour;
			// Under 656 units tall (aspect below 0.8) the preview goes left with text beside it;
			// otherwise it goes top-centre with text below. The preview is always 16:10.
			bool wide = canvasHeight < 656f;
			this.preview = DroneControllerMonitor.NewImage<RawImage>("DronePreview", canvasRect);
			this.text = new GameObject("Text", new Type[]
			{
				typeof(RectTransform)
			}).AddComponent<TextMeshProUGUI>();
			this.text.rectTransform.SetParent(canvasRect, false);
			if (wide)
			{
				// At aspect 0.625 the canvas is 512.5 tall, so the preview is min(344.4, 756) =
				// 344.4 wide and the text starts at x = 384.4.
				float previewWidth = Mathf.Min(344.4f, (canvasHeight - 40f) * 1.6f);
				DroneControllerMonitor.Place(this.preview.rectTransform, new Vector2(0f, 0.5f), new Vector2(20f, 0f), new Vector2(previewWidth, previewWidth / 1.6f));
				this.text.rectTransform.anchorMin = Vector2.zero;
				this.text.rectTransform.anchorMax = Vector2.one;
				this.text.rectTransform.offsetMin = new Vector2(40f + previewWidth, 20f);
				this.text.rectTransform.offsetMax = new Vector2(-20f, -20f);
			}
			else
			{
				// At aspect 1 the canvas is 820 tall, so the preview is 311.6 high by 498.56 wide.
				float previewHeight = Mathf.Min(canvasHeight * 0.38f, 487.5f);
				DroneControllerMonitor.Place(this.preview.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(previewHeight * 1.6f, previewHeight));
				this.text.rectTransform.anchorMin = Vector2.zero;
				this.text.rectTransform.anchorMax = Vector2.one;
				this.text.rectTransform.offsetMin = new Vector2(20f, 20f);
				this.text.rectTransform.offsetMax = new Vector2(-20f, -(40f + previewHeight));
			}
			this.text.alignment = TextAlignmentOptions.TopLeft;
			this.text.enableAutoSizing = true;
			this.text.fontSizeMin = 8f;
			this.text.fontSizeMax = 30f;
			this.text.color = new Color(0.85f, 0.95f, 1f, 0.95f);
			this.text.richText = true;
			this.text.raycastTarget = false;
			if (DroneWeaponMenu.Font != null)
			{
				this.text.font = DroneWeaponMenu.Font;
			}
			// Sibling order sets draw order: background, preview and text, then static and
			// scanlines on top.
			this.noise = DroneControllerMonitor.NewImage<RawImage>("Static", canvasRect);
			DroneControllerMonitor.Stretch(this.noise.rectTransform);
			this.noise.texture = DroneRangeOverlay.CreateNoiseTexture();
			this.scanlines = DroneControllerMonitor.NewImage<RawImage>("Scanlines", canvasRect);
			DroneControllerMonitor.Stretch(this.scanlines.rectTransform);
			this.scanlines.texture = DroneWeaponMenu.ScanlineTexture;
			this.scanlines.color = new Color(1f, 1f, 1f, 0.35f);
			// Children created without a layer, such as the images and text, are moved to layer 31
			// so the camera's mask includes them.
			foreach (Transform transform in this.rig.GetComponentsInChildren<Transform>(true))
			{
				transform.gameObject.layer = DroneControllerMonitor.Layer;
			}
		}

		private MeshFilter FindScreen()
		{
			MeshFilter meshFilter = null;
			foreach (MeshFilter candidate in base.GetComponentsInChildren<MeshFilter>(true))
			{
				// Takes meshes whose names contain "Screen_On" and skips this component's own
				// clones. After the first match, only a name starting with "VoidDrones_" replaces
				// it.
				if (!(candidate.sharedMesh == null) && candidate.name.IndexOf("Screen_On", StringComparison.OrdinalIgnoreCase) >= 0 && !candidate.name.EndsWith("_VoidDronesMonitor") && (meshFilter == null || candidate.name.StartsWith("VoidDrones_")))
				{
					meshFilter = candidate;
				}
			}
			return meshFilter;
		}

		private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
		{
			// Anchors and pivot share one point, so the position is an offset from that point.
			rect.anchorMax = (rect.anchorMin = (rect.pivot = anchor));
			rect.anchoredPosition = position;
			rect.sizeDelta = size;
		}

		private static T NewImage<T>(string name, Transform parent) where T : Graphic
		{
			T image = new GameObject(name, new Type[]
			{
				typeof(RectTransform)
			}).AddComponent<T>();
			image.rectTransform.SetParent(parent, false);
			image.raycastTarget = false;
			return image;
		}

		private static void Stretch(RectTransform rect)
		{
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			// Fills the parent edge to edge.
			rect.offsetMin = (rect.offsetMax = Vector2.zero);
		}

        private static readonly Vector3 RigOrigin = new Vector3(0f, -30000f, 0f);
        private const int Layer = 31;
        private const float CanvasWidth = 820f;
        /// <summary>
        /// Shared by every monitor and only ever incremented, so each new rig lands further along
        /// x.
        /// </summary>
        private static int rigCount;
        private DroneBayModule bay;
        private bool built;
        private bool shown;
        private bool loggedShown;
        private float nextTextUpdate;
        private GameObject display;
        private GameObject rig;
        private RenderTexture texture;
        private Image background;
        private RawImage preview;
        private RawImage noise;
        private RawImage scanlines;
        private TextMeshProUGUI text;
        /// <summary>
        /// The original screen renderers hidden while the monitor is shown.
        /// </summary>
        private readonly List<Renderer> originals = new List<Renderer>();
	}

}
