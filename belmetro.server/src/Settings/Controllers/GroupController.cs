/*
 * Manages share groups and their file shares, which are kept in one groups settings store. Each
 * method that changes data loads the whole group list through FileDal, edits it in memory and
 * writes the whole list back, so calls share no state except that store. RenameGroup, DeleteGroup
 * and DeleteGroupShare catch exceptions and report a Status of "Fail" or "Success", while the
 * other methods let exceptions reach the caller. DisplayOrder follows list position: it is
 * renumbered from 1 in GetGroups and after a reorder. UpdateGroupShare passes shares through
 * ShareRootGuard before saving, and pictures go straight to FileDal by share id.
 */
using belmetro.server.Settings.DAL;
using belmetro.server.Settings.Models;
using belmetro.server.Settings.Models.GroupModels;
using FileShare = belmetro.server.Settings.Models.FileShare;

namespace belmetro.server.Settings.Controllers
{
    public class GroupController
    {
        /// <summary>
        /// Returns the stored groups with two fields worked out on each call but never saved here:
        /// DisplayOrder is reset to position plus one, and IsPathValid shows whether the folder
        /// exists on this machine right now.
        /// </summary>
        public static List<ShareGroup> GetGroups()
        {
            List<ShareGroup> groups = FileDal.LoadGroupsSettings();

            foreach (ShareGroup group in groups)
            {
                UpdateGroupShareDisplayOrder(group);

                foreach (FileShare share in group.GroupShares)
                {
                    // Directory.Exists returns false for an empty path, so a share made by
                    // CreateGroupShare reports an invalid path until a folder is set.
                    share.IsPathValid = Directory.Exists(share.Path);
                }
            }

            return groups;
        }

        /// <summary>
        /// Updates group share display order, order is updated to match the logical list index of the share group share
        /// </summary>
        /// <param name="group"></param>
        public static void UpdateGroupShareDisplayOrder(ShareGroup group)
        {
            for (int i = 0; i < group.GroupShares.Count; i++)
            {
                // For example, shares [A, B, C] get 1, 2, 3. The group must have a non-null share
                // list, or this throws.
                group.GroupShares[i].DisplayOrder = i + 1;
            }
        }

        public static ShareGroup CreateGroup(string groupName)
        {
            ShareGroup sg = new ShareGroup();
            sg.GroupName = groupName;
            sg.GroupType = "ShareGroup";
            sg.GroupId = Guid.NewGuid();
            // Both dates use one timestamp, so a new group starts with CreatedDate equal to
            // UpdateDate.
            DateTime now = DateTime.Now;
            sg.CreatedDate = now;
            sg.UpdateDate = now;

            List<ShareGroup> groupList = FileDal.LoadGroupsSettings();

            // The name check is an exact, case-sensitive match, so "Team" and "team" can both
            // exist. It runs before the add, so a clash throws and leaves the stored list
            // unchanged.
            if (groupList.Any(g => g.GroupName == groupName))
            {
                throw new Exception("A group with the name " + groupName + " already exists");
            }

            groupList.Add(sg);

            FileDal.SaveGroupsSettings(groupList);

            return sg;
        }

        public static GroupResponse RenameGroup(Guid groupId, string newGroupName)
        {
            GroupResponse response = new GroupResponse()
            {
                GroupId = groupId,
                GroupName = string.Empty,
            };
            try
            {
                List<ShareGroup> groupList = FileDal.LoadGroupsSettings();

                // Every group is checked, including the one being renamed, so renaming a group to
                // its current name returns Fail.
                if (groupList.Any(g => g.GroupName == newGroupName))
                {
                    response.Status = "Fail";
                    response.Error = "Group with that name already exists";
                    return response;
                }

                foreach (ShareGroup gp in groupList)
                {
                    if (gp.GroupId == groupId)
                    {
                        gp.GroupName = newGroupName;
                        response.GroupName = newGroupName;
                        gp.UpdateDate = DateTime.Now;
                        response.Status = "Success";
                        response.Error = string.Empty;
                        break;
                    }
                }

                FileDal.SaveGroupsSettings(groupList);
            }
            catch (Exception ex)
            {
                // A load or save failure becomes a Fail response that carries the exception
                // message, instead of being thrown.
                response.Status = "Fail";
                response.Error = ex.Message;
            }

            return response;
        }

        public static GroupResponse DeleteGroup(Guid groupId)
        {
            GroupResponse response = new GroupResponse()
            {
                GroupId = groupId,
                Error = string.Empty,
                GroupName = string.Empty
            };

            try
            {

                List<ShareGroup> groupList = FileDal.LoadGroupsSettings();
                ShareGroup? existingGroup = groupList.FirstOrDefault(x => x.GroupId == groupId);

                if (existingGroup is null)
                {
                    response.Status = "Fail";
                    response.Error = $"The group requested to be deleted does not exist";
                    return response;
                }
                else
                {
                    // RemoveAll removes every entry with this id, while the response reports the
                    // name of the first one found.
                    groupList.RemoveAll(x => x.GroupId == groupId);
                    response.GroupName = existingGroup.GroupName;
                    response.Status = "Success";
                }
                FileDal.SaveGroupsSettings(groupList);
            }
            catch (Exception ex)
            {
                response.Status = "Fail";
                response.Error = ex.Message;
            }

            return response;
        }

        public static FileShare CreateGroupShare(Guid groupId, string shareName)
        {
            DateTime now = DateTime.Now;

            // A new share starts with an empty Path, IsPathValid false and IsReadOnly false;
            // UpdateGroupShare sets these later.
            FileShare groupShare = new FileShare()
            {
                ShareId = Guid.NewGuid(),
                Name = shareName,
                CreatedDate = now,
                UpdateDate = now,
                GroupId = groupId,
                IsReadOnly = false,
                IsPathValid = false,
                Path = string.Empty,
                Description = string.Empty,
                DisplayOrder = 0
            };

            List<ShareGroup> groupList = FileDal.LoadGroupsSettings();
            foreach (ShareGroup group in groupList)
            {
                if (group.GroupId == groupShare.GroupId)
                {
                    group.UpdateDate = now;
                    // A group loaded without a share list gets an empty one, so the Add below can
                    // run.
                    if (group.GroupShares is null)
                    {
                        group.GroupShares = new List<FileShare>();
                    }

                    // DisplayOrder is the share count before the add, so it is zero-based here.
                    // For example, a group with two shares gives the new one 2, and GetGroups
                    // later renumbers it to 3.
                    groupShare.DisplayOrder = group.GroupShares.Count;

                    group.GroupShares.Add(groupShare);
                }
            }

            FileDal.SaveGroupsSettings(groupList);

            return groupShare;
        }

        public static GroupFileShareResponse DeleteGroupShare(Guid groupId, Guid groupShareId)
        {
            GroupFileShareResponse response = new GroupFileShareResponse()
            {
                GroupId = groupId,
                GroupShareId = groupShareId,
                ErrorMessage = string.Empty
            };

            try
            {

                List<ShareGroup> groupList = FileDal.LoadGroupsSettings();
                ShareGroup? targetGroup = groupList.FirstOrDefault(x => x.GroupId == groupId);

                if (targetGroup is null)
                {
                    // handle the error where the group does not exist
                    response.Status = "Fail";
                    response.ErrorMessage = $"The group with id {groupId} does not exist";
                    return response;
                }
                else if (targetGroup.GroupShares.All(g => g.ShareId != groupShareId))
                {
                    response.Status = "Fail";
                    response.ErrorMessage = $"The group file share requested to be deleted does not exist";
                    return response;
                }
                else
                {
                    targetGroup.GroupShares.RemoveAll(x => x.ShareId == groupShareId);
                    // Only the group's UpdateDate changes. The other shares keep their
                    // DisplayOrder values, even where this leaves a gap, until GetGroups renumbers
                    // them.
                    targetGroup.UpdateDate = DateTime.Now;
                    response.Status = "Success";
                }

                FileDal.SaveGroupsSettings(groupList);
            }
            catch (Exception ex)
            {
                response.Status = "Fail";
                response.ErrorMessage = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Runs the root policy first, so a refused path throws before anything is loaded or saved,
        /// and again on the stored share with the new values, whose private flag is the one that counts.
        /// Returns null, saving nothing, when the group or share is not found.
        /// </summary>
        public static FileShare UpdateGroupShare(FileShare groupFileShare)
        {
            ShareRootGuard.Check(groupFileShare);

            List<ShareGroup> groupList = FileDal.LoadGroupsSettings();
            ShareGroup? targetGroup = groupList.FirstOrDefault(x => x.GroupId == groupFileShare.GroupId);
            // If the group is missing, the null-conditional gives null, so a missing group and a
            // missing share both end in the not-found path.
            FileShare? targetShare = targetGroup?.GroupShares.FirstOrDefault(x => x.ShareId == groupFileShare.ShareId);

            if (targetShare != null)
            {
                // Only these fields are copied from the request. Ids, CreatedDate, DisplayOrder
                // and the private flag keep their stored values.
                targetShare.Description = groupFileShare.Description;
                targetShare.IsPathValid = groupFileShare.IsPathValid;
                targetShare.IsReadOnly = groupFileShare.IsReadOnly;
                targetShare.Name = groupFileShare.Name;
                targetShare.Path = groupFileShare.Path;
                targetShare.UpdateDate = DateTime.Now;
                // IsPathValid is worked out again from the file system, which replaces the value
                // the request sent.
                targetShare.IsPathValid = Directory.Exists(targetShare.Path);

                // This check runs before the save, so if it refuses the path, the stored settings
                // stay as they were.
                ShareRootGuard.Check(targetShare);

                FileDal.SaveGroupsSettings(groupList);
            }
            return targetShare;
        }

        public static void ReorderGroupShare(Guid groupId, Guid shareId, int fromIndex, int toIndex)
        {
            List<ShareGroup> groupList = FileDal.LoadGroupsSettings();
            ShareGroup? targetGroup = groupList.FirstOrDefault(x => x.GroupId == groupId);

            FileShare? shareToMove = targetGroup?.GroupShares.FirstOrDefault(x => x.ShareId == shareId);

            if (targetGroup is null || shareToMove is null)
            {
                // An unknown group or share returns without saving or reporting anything.
                return;
            }

            // The new position comes only from toIndex, which indexes the list after the share is
            // removed. For example, moving A in [A, B, C] to index 2 gives [B, C, A]. If toIndex
            // is larger than the remaining count, Insert throws before anything is saved.
            targetGroup.GroupShares.Remove(shareToMove);
            targetGroup.GroupShares.Insert(toIndex, shareToMove);
            // Renumbering makes DisplayOrder match the new list order, starting from 1.
            UpdateGroupShareDisplayOrder(targetGroup);

            FileDal.SaveGroupsSettings(groupList);
        }

        public static void SaveSharePicture(Guid groupShareId, byte[] picture)
        {
            // Pictures are kept apart from the group settings and keyed only by share id, so no
            // group lookup takes place.
            FileDal.SaveSharePicture(groupShareId, picture);
        }

        public static byte[] LoadSharePicture(Guid groupShareId)
        {
            return FileDal.LoadSharePicture(groupShareId);
        }



    }
}
