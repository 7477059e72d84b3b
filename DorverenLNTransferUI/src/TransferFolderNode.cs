using System;
using System.Diagnostics;
using System.Xml;
using Microsoft.ManagementConsole;
using Dorveren.LN.Transfer.UI.Properties;

namespace Dorveren.LN.Transfer.UI
{
	/// <summary>
	/// Represents a source folder sub-node in the console tree displaying configuration and state information.
	/// </summary>
	public abstract class TransferFolderNode : ScopeNode, INodeState 
	{
		#region Fields

		/// <summary>
		/// The XML element holding the folder configuration.
		/// </summary>
		private XmlElement folderConfig;

		#endregion


		#region Events

		/// <summary>
		/// Notification of change affecting the model state. The event is raised when the 
		/// contents (i.e. underlying XML) has been modified and the backend must be updated and saved.
		/// </summary>
		public event EventHandler ModelChange;

		#endregion


		#region Constructor

		/// <summary>
		/// Constructs a transfer source folder configuration.
		/// </summary>
		/// <param name="folderConfiguration">XML node containing the configuration.</param>
		public TransferFolderNode( XmlNode folderConfiguration ) 
			: base(true)
		{
		    this.folderConfig = folderConfiguration as XmlElement;
			// Runs before the node is attached to a parent, so the parent's state is not yet known
			// and the name shows as disabled until UpdateDisplayName is called again.
			UpdateDisplayName();

			// Setup the verbs available for this node.
            EnabledStandardVerbs = StandardVerbs.Rename | StandardVerbs.Delete;

			// Add Actions that will be dcisplayed inthe result pane.
			AddActions();
		}

		#endregion


		#region Properties

		/// <summary>
		/// Gets or sets the name of the source folder.
		/// </summary>
		public string Name
		{
			get { return folderConfig.GetAttribute( "name" ); }
			
			set
			{
				// Setting the name also refreshes the tree label; the getter returns an empty
				// string when the attribute is missing.
				folderConfig.SetAttribute( "name", value );
				UpdateDisplayName();
			}
		}
		
		
		/// <summary>
		/// Gets or sets the source folders path.
		/// </summary>
		public string SourceFolder
		{
			// A missing "source" element reads as an empty path. The setter creates the element
			// when it does not exist.
			get { return ReadChildNodeText( folderConfig, "source", string.Empty ); }
			set { SetChildNodeText( folderConfig, "source", value ); }
		}
		
		
		/// <summary>
		/// Gets or sets the archive folders path.
		/// </summary>
		public string ArchiveFolder
		{
			get { return ReadChildNodeText( folderConfig, "archive", string.Empty ); }
			set { SetChildNodeText( folderConfig, "archive", value ); }
		}
		
		
		/// <summary>
		/// Gets or sets the target folders path.
		/// </summary>
		public string TargetFolder
		{
			get { return ReadChildNodeText( folderConfig, "target", string.Empty ); }
			set { SetChildNodeText( folderConfig, "target", value ); }
		}
		
		
		/// <summary>
		/// Switches the enabled state of the users monitoring (polling) thread.
		/// </summary>
		public bool IsEnabled 
		{
			get 
			{ 
				string enabled = folderConfig.GetAttribute( "enabled" );
				// GetAttribute returns an empty string for a missing attribute, so an absent
				// "enabled" means disabled.
				return enabled != null && enabled.Equals( bool.TrueString, StringComparison.OrdinalIgnoreCase );
			}
			set 
			{ 
				// Stored as "true"/"false" in lower case; the getter compares case-insensitively,
				// so either casing reads back correctly.
				folderConfig.SetAttribute( "enabled", value.ToString().ToLower() );
				UpdateDisplayName();
			}
		}
		
		
		/// <summary>
		/// Switches the switches the archiving state.
		/// </summary>
		public bool DoArchive 
		{
			get 
			{ 
				string archive = folderConfig.GetAttribute( "archive" );
				return archive != null && archive.Equals( bool.TrueString, StringComparison.OrdinalIgnoreCase );
			}
			set { folderConfig.SetAttribute( "archive", value.ToString().ToLower() ); }
		}
		
		
		/// <summary>
		/// Switches the switches the file overwriting state.
		/// </summary>
		public bool DoOverwrite 
		{
			get 
			{ 
				string overwrite = folderConfig.GetAttribute( "overwrite" );
				return overwrite != null && overwrite.Equals( bool.TrueString, StringComparison.OrdinalIgnoreCase );
			}
			set { folderConfig.SetAttribute( "overwrite", value.ToString().ToLower() ); }
		}
		
		
		/// <summary>
		/// Gets or set the type of cloud storage for this folders.
		/// </summary>
		public CloudStorageType StorageType 
		{
			get 
			{ 
				string storage = folderConfig.GetAttribute( "storage" );
				if( !string.IsNullOrEmpty( storage ) )
				{
					try
					{
						// Parsing ignores case, so "ln" and "LN" both map to the same value. Any
						// unparsable value is logged and falls through to the default below
						// instead of throwing.
						return (CloudStorageType)Enum.Parse( typeof(CloudStorageType), storage, true );
					}
					catch
					{				
						Trace.TraceError( "Configuration of {0} '{1}' contains invalid 'storage' attribute: '{2}'", 
							folderConfig.Name, Name, storage );
					}
				}
				
				// Not specified (Backwards compatibility) - use default LN.
				return CloudStorageType.LN;
			}
			// Written with the enum's own casing, not lower-cased like the boolean attributes.
			set { folderConfig.SetAttribute( "storage", value.ToString() ); }
		}

		/// <summary>
		/// Gets or sets the filename filter string.
		/// </summary>
		public string FilenameFilter
		{
			get { return ReadChildNodeText( folderConfig, "filter", string.Empty ); }
			set { SetChildNodeText( folderConfig, "filter", value); }
		}

		/// <summary>
		/// Gets or sets the switch to use filename filtering.
		/// </summary>
		public bool DoFilter 
		{
			// A missing filter element or an empty "enabled" attribute both read as false; only a
			// case-insensitive "true" enables filtering.
			get { return ReadChildElementAttribute( folderConfig, "filter", "enabled", bool.FalseString).Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase ); }
			set { GetOrCreateChildElement( folderConfig, "filter" ).SetAttribute( "enabled", value.ToString().ToLower()); }
		}
		
		/// <summary>
		/// Gets or sets the switch to use regex in the filename filter.
		/// </summary>
		public bool FilterRegex
		{
			get { return ReadChildElementAttribute( folderConfig, "filter", "regex", bool.FalseString).Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase ); }
			set { GetOrCreateChildElement( folderConfig, "filter" ).SetAttribute( "regex", value.ToString().ToLower()); }
		}

		/// <summary>
		/// Gets or sets the switch to use case sensitivity in the filename filtering.
		/// </summary>
		public bool FilterCaseSensitive
		{
			get { return ReadChildElementAttribute( folderConfig, "filter", "casesensitive", bool.FalseString).Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase ); }
			set { GetOrCreateChildElement( folderConfig, "filter" ).SetAttribute( "casesensitive", value.ToString().ToLower()); }
		}

		/// <summary>
		/// Returns true if this node is in the process of being deleted from the navigation tree.
		/// </summary>
		public bool IsBeingDeleted { get; set; }

		#endregion


		#region Public methods

		/// <summary>
		/// Update the representation of the node in the navigation tree.
		/// </summary>
		public void UpdateDisplayName()
		{
			// The node shows as enabled only when both it and its parent connection are enabled;
			// with no ConnectionNode parent it always shows as disabled.
			bool isParentEnabled = GetConnectionNode() != null && GetConnectionNode().IsEnabled;
			DisplayName = NodeUtils.GetDisplayName( Name, IsEnabled && isParentEnabled );
		}
		
		#endregion


		#region Private methods

		/// <summary>
		/// Adds actions items to the task pad of the node.
		/// </summary>
		void AddActions()
		{
            // The tag strings "SaveConfig" and "Revert" are what OnAction compares against; change
            // both places together.
            ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_Save, Resources.SnapInAction_Save_description, 3, "SaveConfig"));
			ActionsPaneItems.Add(new Microsoft.ManagementConsole.Action(Resources.SnapInAction_Revert, Resources.SnapInAction_Revert_description, 4, "Revert"));
		}


		/// <summary>
		/// Gets the first child element of the supplied parent and returns the contained text.
		/// This minds me of XSLT :)
		/// </summary>
		/// <param name="node">The parent element.</param>
		/// <param name="childName">The child elements name.</param>
		/// <param name="defaultValue">The default value used when the element or its contents do not exist.</param>
		/// <returns>The contained text or the default value.</returns>
		string ReadChildNodeText( XmlElement node, string childName, string defaultValue ) 
		{
	        // GetElementsByTagName searches all descendants, not just direct children, so the
	        // first matching element at any depth is used; an empty result list yields null for
	        // index 0 rather than throwing.
	        XmlNode childNode = node.GetElementsByTagName( childName )[0];
			return childNode != null ? childNode.InnerText : defaultValue;
		}
		
		
		/// <summary>
		/// Gets the first child element of the supplied parent and sets the contents to the supplied value.
		/// </summary>
		/// <param name="node">The parent element.</param>
		/// <param name="childName">The child elements name.</param>
		/// <param name="text">The text to set; the element is created when it does not exist.</param>
		void SetChildNodeText( XmlElement node, string childName, string text ) 
		{
			// Only the first match is updated; any later elements with the same name are left
			// untouched. A new element is appended at the end of the parent.
			XmlNode childNode = node.GetElementsByTagName( childName )[0];
			if( childNode == null )
			{
				childNode = node.OwnerDocument.CreateElement( childName );
				node.AppendChild( childNode );
			}

			childNode.InnerText = text;
		}


		/// <summary>
		/// Gets the first child element of the supplied parent and returns the value of the named attribute.
		/// </summary>
		/// <param name="parent">The parent element.</param>
		/// <param name="childName">The child elements name.</param>
		/// <param name="attributeName">The attribute name.</param>
		/// <param name="defaultValue">The default value used when the element or its contents do not exist.</param>
		/// <returns>The attribute value or the default value.</returns>
		string ReadChildElementAttribute( XmlElement parent, string childName, string attributeName, string defaultValue ) 
		{
			XmlElement childElement = parent.GetElementsByTagName( childName )[0] as XmlElement;
			if( childElement != null )
			{
				string attributeValue = childElement.GetAttribute( attributeName );
				// An attribute that is present but empty is treated the same as a missing one and
				// returns the default.
				if( !string.IsNullOrEmpty( attributeValue ) )
				{
					return attributeValue;
				}
			}

			return defaultValue;
		}


		/// <summary>
		/// Gets the first child element of the supplied parent and returns the it.
		/// If the element does not exist it will be created.
		/// </summary>
		/// <param name="parent">The parent element.</param>
		/// <param name="child">The child elements name.</param>
		/// <returns>The existing or newly created child element.</returns>
		XmlElement GetOrCreateChildElement( XmlElement parent, string child ) 
		{
			XmlNode node = parent.GetElementsByTagName( child )[0];
			if( node == null )
			{
				node = parent.OwnerDocument.CreateElement( child );
				parent.AppendChild( node );
			}

			// The element found by tag name is an element node, so this cast is not expected to
			// produce null.
			return node as XmlElement;
		}


		/// <summary>
		/// Reloads the node from the configurtion.
		/// </summary>
		/// <param name="folderConfiguration"></param>
		internal void Reload( XmlNode folderConfiguration )
		{
			// Replaces the backing element instead of copying values into it, so later property
			// writes go to the new XML.
			folderConfig = folderConfiguration as XmlElement;
			// The display name must be refreshed before listeners are notified, so they see the
			// reloaded name.
			UpdateDisplayName();

			// Notify any controls that the contents have changed.
			OnModelChange();
		}
		
		
		/// <summary>
		/// Rasies the models change event.
		/// </summary>
		private void OnModelChange()
		{
			if( ModelChange != null )
			{
				ModelChange( this, EventArgs.Empty );
			}
		}
		
		
		/// <summary>
		/// Gets the ConnectionNode parenting this node.
		/// </summary>
		/// <returns></returns>
		ConnectionNode GetConnectionNode()
		{
			return Parent as ConnectionNode;
		}
		
		#endregion


		#region Base class overrides

		/// <summary>
		/// Handles deletion requests.
		/// </summary>
		/// <param name="status">Status interface not used.</param>
		protected override void OnDelete( SyncStatus status )
		{
			// Set before the parent removes this node so that code reached during removal can tell
			// it is being deleted.
			IsBeingDeleted = true;
			GetConnectionNode().DeleteTransferFolderNode( this );
		}


		/// <summary>
		/// Handle rename requests.
		/// </summary>
		/// <param name="newText">The new name</param>
		/// <param name="status">Status interface.</param>
		protected override void OnRename( string newText, SyncStatus status )
		{
			string newName = NodeUtils.GetBareName( newText );
			// A rename that leaves the bare name unchanged is ignored, so the parent's rename
			// check never sees identical names.
			if( Name.Equals(newName) ) 
			{	
				// No change.
				return;	
			}

			// Check that it will be OK
			if( GetConnectionNode().CanRenameTransferFolderNode( Name, newName ) )
			{
				// The parent is told about the rename while Name still holds the old value;
				// assigning Name first would pass the new name twice.
				GetConnectionNode().DoRenameTransferFolderName( Name, newName );
				Name = newName;	// rename the node.
			}
			else
			{
				// Reporting failure leaves the displayed name unchanged.
				status.Complete( "Rename failed", false );
			}
		}
		#endregion

		#region ActionsPaneItem Handler

		/// <summary>
		/// Handles actions.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <param name="status">Status interface not used.</param>
		protected override void OnAction( Microsoft.ManagementConsole.Action action, AsyncStatus status )
		{
			base.OnAction( action, status );

			// The tags compared here must match the strings given when the actions were added.
			string actionTag = (string)action.Tag;
			if( actionTag == "SaveConfig" )
			{
				((LNTransferRootNode)Parent.Parent).Save();
			}
			else if( actionTag == "Revert" )
			{
				((LNTransferRootNode)Parent.Parent).Reload();
			}
		}

		#endregion
	}
}
