/*
 * Brings a component's stored variable filters in line with an edited list by comparing the old
 * and new lists by id. Ids only in the new list are added, and ids only in the old list are
 * deleted. Ids in both lists are edited only when their value or expression differs. The calls go
 * through the data manager in the order edit, add, delete. For example, old {A, B} and new {B', C}
 * adds C, deletes A, and edits B only if B' changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviDor.Data.XmlPersistor.Utilities.Filters
{
    public class VariableFilterUtilities
    {
        private readonly DataManager _manager;

        public VariableFilterUtilities(DataManager manager)
        {
            _manager = manager;
        }

        public void ManageVariableFilters(List<VariableFilter> oldVariableFilters, List<VariableFilter> newVariableFilters, Guid componentId)
        {
            var filtersToAdd = newVariableFilters.Where(nv =>
                oldVariableFilters.All(ov => ov.Id != nv.Id)).ToList();
            var filtersToDelete = oldVariableFilters.Where(ov =>
                newVariableFilters.All(nv => nv.Id != ov.Id)).ToList();
            var filtersToEdit = GetVariableFiltersToEdit(newVariableFilters, oldVariableFilters);
            if (filtersToEdit.Any())
            {
                filtersToEdit.ForEach(f => _manager.EditVariableFilter(componentId, f));
            }
            if (filtersToAdd.Any())
            {
                foreach (var variableFilter in filtersToAdd)
                {
                    // Any filter with this id in its variable's filter list, which may be this
                    // same object, is removed from that list before the manager adds the filter.
                    var oldFilter =
                        variableFilter.Variable.VariableFilters.FirstOrDefault(vf => vf.Id == variableFilter.Id);
                    oldFilter?.Variable.VariableFilters.Remove(oldFilter);
                    _manager.AddVariableFilter(componentId, variableFilter);
                }
            }
            if (filtersToDelete.Any())
            {
                filtersToDelete.ForEach(f => _manager.DeleteVariableFilter(componentId, f));
            }
        }

        private List<VariableFilter> GetVariableFiltersToEdit(List<VariableFilter> newVariableFilters, List<VariableFilter> oldVariableFilters)
        {
            var filtersToEdit = new List<VariableFilter>();

            foreach (var newVariableFilter in newVariableFilters)
            {
                var oldFilter = oldVariableFilters.FirstOrDefault(ovf => ovf.Id == newVariableFilter.Id);
                if (oldFilter != null)
                {
                    if (!AreFiltersEqual(oldFilter, newVariableFilter))
                    {
                        filtersToEdit.Add(newVariableFilter);
                    }
                }
            }
            return filtersToEdit;
        }

        private bool AreFiltersEqual(VariableFilter oldFilter, VariableFilter newFilter)
        {
            // Values are compared by their string form, so 5 and "5" count as equal and leave the
            // filter unedited.
            return oldFilter.Value.ToString() == newFilter.Value.ToString()
                   && oldFilter.FilterExpression == newFilter.FilterExpression;
        }
    }
}
